/*
 * Modal PIN prompt whose result reports whether OK was pressed, with the entered password read
 * afterwards through GetPin and wiped with Clear.
 */
using System.Windows;

namespace EltaRio
{
    /// <summary>
    /// Окно ввода пароля (PIN-кода) носителя или pfx-контейнера
    /// </summary>
    public partial class PinPage : Window
    {
        public PinPage()
        {
            InitializeComponent();
        }

        public MessageBoxResult ShowD(int maxLen, string slotLabel, string why, Window owner, string greeting)
        {
            Owner = owner;
            tWhy.Text = why;
            tGreeting.Text = greeting;
            tSlot.Text = slotLabel;
            pbPin.MaxLength = maxLen;
            pbPin.Focus();
            // ShowDialog gives true only after OkClick sets DialogResult; closing the window any
            // other way gives Cancel.
            return ShowDialog() == true ? MessageBoxResult.OK : MessageBoxResult.Cancel;
        }

        public string GetPin()
        {
            // Still readable after the dialog closes; call Clear once the PIN is used.
            return pbPin.Password;
        }

        public void Clear()
        {
            pbPin.Clear();
        }

        private void OkClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
