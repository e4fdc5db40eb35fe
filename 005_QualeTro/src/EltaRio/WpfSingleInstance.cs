/*
 * Decides whether this process is the first instance by trying to create a named mutex, held in a
 * static field. A later process instead writes its argument as one line to a named pipe of the
 * same name and returns false. The first instance starts a background thread that accepts one pipe
 * client at a time, reads its line, and on the WPF dispatcher activates the main window and passes
 * any non-empty line to MainPage.ProcessArg.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Windows;

namespace EltaRio
{
    /// <summary>  Единственный экземпляр приложения: второй запуск передает свой аргумент первому  </summary>
    static class WpfSingleInstance
    {
        /// <summary>  Ключ ресурса приложения с аргументом запуска  </summary>
        internal const string StartArgKey = "StartArg";

        const string Name = "EltaRio.QualeTro";
        static Mutex mutex;

        /// <summary>  true - это первый экземпляр; иначе аргумент отдан первому экземпляру  </summary>
        internal static bool Make(SingleInstanceModes mode, string arg)
        {
            // In ForEveryUser mode the user name is appended, so each user name gets its own mutex
            // and pipe; for a user named u1 the name becomes EltaRio.QualeTro.u1.
            string name = mode == SingleInstanceModes.ForEveryUser ? Name + "." + Environment.UserName : Name;
            bool created;
            // The Global\ prefix applies to the mutex only; the pipe uses the bare name, and both
            // sides must build it the same way.
            mutex = new Mutex(true, @"Global\" + name, out created);
            if (!created)
            {
                try
                {
                    using (var pipe = new NamedPipeClientStream(".", name, PipeDirection.Out))
                    {
                        // Waits up to 3000 ms for the listener; a timeout or write error is
                        // swallowed, the argument is lost and false is still returned.
                        pipe.Connect(3000);
                        using (var writer = new StreamWriter(pipe))
                            writer.WriteLine(arg ?? "");
                    }
                }
                catch (Exception) { }
                return false;
            }
            // A background thread does not keep the process alive once the application ends.
            var listener = new Thread(() => Listen(name)) { IsBackground = true };
            listener.Start();
            return true;
        }

        static void Listen(string name)
        {
            while (true)
            {
                // A fresh server stream per client; disposing it frees the pipe name for the next
                // connection.
                using (var pipe = new NamedPipeServerStream(name, PipeDirection.In))
                {
                    pipe.WaitForConnection();
                    string arg = new StreamReader(pipe).ReadLine();
                    // The listener runs off the UI thread, so window access is queued to the
                    // dispatcher.
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        Application.Current.MainWindow.Activate();
                        if (!string.IsNullOrEmpty(arg))
                            MainPage.ProcessArg(arg);
                    }));
                }
            }
        }
    }
}
