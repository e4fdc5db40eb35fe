/*
 * Acts as the start page: each button replaces the main window frame's content with one of the
 * page instances held by MainWindow. InfoClick first stores this page in MainWindow.currentpage so
 * InfoPage's cancel button can navigate back to it. The constructor resets the static ProcessArg
 * hook to a no-op. Once the page is initialized, it drops the start-argument entry that
 * WpfSingleInstance keeps in the application resources.
 */
using System.Windows;
using System.Windows.Controls;

using EltaRio.Properties;

namespace EltaRio
{
    /// <summary>  Логика главного окна  </summary>
    public partial class MainPage : Page
    {
        internal delegate void ProcessArgDelegate(string arg);
        /// <summary>
        /// The hook is static, so every new MainPage overwrites it with an empty delegate, and
        /// calls made before something else assigns it do nothing.
        /// </summary>
        static internal ProcessArgDelegate ProcessArg;

        public MainPage()
        {
            ProcessArg = delegate(string arg) { };
            Initialized += delegate
                {
                    Application.Current.Resources.Remove(WpfSingleInstance.StartArgKey);
                };
            InitializeComponent();
        }

        private void InfoClick(object sender, RoutedEventArgs e)
        {
            (Application.Current.MainWindow as MainWindow).currentpage = this;

            // The info page is a shared instance owned by MainWindow, not created per click.
            var info = (Application.Current.MainWindow as MainWindow).infopage;
            (Application.Current.MainWindow as MainWindow).frame.Content = info;
        }
        /// <summary>
        /// This is the only handler that also disables its own button after switching the frame.
        /// </summary>
        private void Button_ClickGen(object sender, RoutedEventArgs e)
        {
            (Application.Current.MainWindow as MainWindow).frame.Content = (Application.Current.MainWindow as MainWindow).genpage;
            (sender as Button).IsEnabled = false;
        }

        private void Button_ClickReq(object sender, RoutedEventArgs e)
        {
            (Application.Current.MainWindow as MainWindow).frame.Content = (Application.Current.MainWindow as MainWindow).reqpage;
        }

        private void Button_ClickCert(object sender, RoutedEventArgs e)
        {
            (Application.Current.MainWindow as MainWindow).frame.Content = (Application.Current.MainWindow as MainWindow).certpage;
        }

        private void Button_ClickSign(object sender, RoutedEventArgs e)
        {
            (Application.Current.MainWindow as MainWindow).frame.Content = (Application.Current.MainWindow as MainWindow).signpage;
        }

        private void Button_ClickCheck(object sender, RoutedEventArgs e)
        {
            (Application.Current.MainWindow as MainWindow).frame.Content = (Application.Current.MainWindow as MainWindow).checkpage;
        }

        private void Button_ClickEncrypt(object sender, RoutedEventArgs e)
        {
            (Application.Current.MainWindow as MainWindow).frame.Content = (Application.Current.MainWindow as MainWindow).encryptpage;
        }

        private void Button_ClickDecrypt(object sender, RoutedEventArgs e)
        {
            (Application.Current.MainWindow as MainWindow).frame.Content = (Application.Current.MainWindow as MainWindow).decryptpage;
        }

        private void Button_ClickSettings(object sender, RoutedEventArgs e)
        {
            (Application.Current.MainWindow as MainWindow).frame.Content = (Application.Current.MainWindow as MainWindow).settingpage;
        }
    }
}
