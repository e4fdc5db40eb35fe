/*
 * Shows an information page inside the main window's frame. Links clicked on it are opened by the
 * operating system instead of loading in the frame. The cancel button sends the frame back to
 * MainWindow.currentpage, which MainPage sets before showing this page.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;


namespace EltaRio
{
    /// <summary>
    /// Interaction logic for InfoPage.xaml
    /// </summary>
    public partial class InfoPage : Page
    {
        public InfoPage()
        {
            InitializeComponent();
            Loaded += (e, f) =>
            {
                // Loaded fires each time the page is shown again, so removing the handler before
                // adding it keeps one subscription instead of a growing pile.
                NavigationService.Navigating -= new NavigatingCancelEventHandler(NavServiceOnNavigating);
                NavigationService.Navigating += new NavigatingCancelEventHandler(NavServiceOnNavigating);
            };
        }

        private void NavServiceOnNavigating(object sender, NavigatingCancelEventArgs navigatingCancelEventArgs)
        {
            // Object navigation has a null Uri and passes through, such as CancelClick's
            // Navigate(currentpage).
            if (  null != navigatingCancelEventArgs.Uri )
            {
                var stInfo = new ProcessStartInfo() { FileName = navigatingCancelEventArgs.Uri.ToString() };
                var prcShowDoc = new Process { StartInfo = stInfo, EnableRaisingEvents = true };
                prcShowDoc.Start();
                // Cancelling stops the frame from also trying to load the external document.
                navigatingCancelEventArgs.Cancel = true;
            }
        }

        private void CancelClick(object sender, RoutedEventArgs e)
        {
            (Application.Current.MainWindow as MainWindow).frame.Navigate((Application.Current.MainWindow as MainWindow).currentpage);
        }
    }
}
