using System.Windows;

namespace EltaRio
{
    /// <summary>
    /// Окно сообщения: ошибка (imError), успех (imOk) или предупреждение (imWarning)
    /// </summary>
    public partial class MessagePage : Window
    {
        public MessagePage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shows text in a modal message window above owner and blocks until the window is closed.
        /// </summary>
        public static void Show(string text, Window owner)
        {
            MessagePage page = new MessagePage { Owner = owner };
            page.ErrorText.Text = text;
            page.ShowDialog();
        }
    }
}
