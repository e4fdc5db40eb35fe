/*
 * Shows the main window only when WpfSingleInstance.Make, given the first command-line argument,
 * returns true. Otherwise this instance shuts down.
 */
using System.Windows;

namespace EltaRio
{
    /// <summary>  Приложение: у каждого пользователя один экземпляр  </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            string arg = e.Args.Length > 0 ? e.Args[0] : null;
            if (!WpfSingleInstance.Make(SingleInstanceModes.ForEveryUser, arg))
            {
                Shutdown();
                return;
            }
            if (arg != null)
                Resources[WpfSingleInstance.StartArgKey] = arg;
            MainWindow = new MainWindow();
            MainWindow.Show();
            // The argument is processed only after the main window is shown.
            if (arg != null)
                MainPage.ProcessArg(arg);
        }
    }
}
