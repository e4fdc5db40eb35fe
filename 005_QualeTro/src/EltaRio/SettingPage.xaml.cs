/*
 * Edits the proxy, the PFX working folder, the timestamp server address and two flags, and manages
 * the certificate files in MainWindow.IntermediateDir. On each load it re-reads the shared config
 * from MainWindow.stGlobal and copies it into the controls. Save validates the controls, writes
 * them back into the same Config object and calls SaveConfig. Adding a certificate checks it
 * against the files in MainWindow.TrustedDir before copying it into the intermediate folder, and
 * adding or deleting refreshes the list through ShowIntermediateList. Error and success dialogs
 * are queued on the dispatcher, so they appear after the handler that raised them returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.IO;
using System.Xml.Serialization;
using System.Net;
using BridaVia;
using CAWebApi.Model;
using Microsoft.Win32;
using System.Text.RegularExpressions;
using System.Windows.Threading;

namespace EltaRio
{
    /// <summary>
    /// Логика взаимодействия для SettingPage.xaml
    /// </summary>
    public partial class SettingPage : Page
    {
		/// <summary>
		/// Matches any character that is not a decimal digit; the port box rejects typed text that
		/// contains one.
		/// </summary>
		Regex regex = new Regex("[^0-9]");
        /// <summary>
        /// Matches any character other than a hyphen, a dot or a word character (letter, digit,
        /// underscore); the proxy host box rejects typed text that contains one.
        /// </summary>
        Regex regexDNS = new Regex(@"[^-\w.]");
		
		/// <summary>
		/// Key lengths offered for selection, held as boxed enum values.
		/// </summary>
		public static readonly Object[] KeyLengthEnum = { AvMonitor.AvKeyLength.AvLen512, AvMonitor.AvKeyLength.AvLen1024, AvMonitor.AvKeyLength.AvLen2048 };
		/// <summary>
		/// Each default is the integer value of an enum member, so it always equals one of the
		/// KeyLengthEnum entries.
		/// </summary>
		public  static readonly int     defaultSignKeyLength = (int)AvMonitor.AvKeyLength.AvLen1024;
		public  static readonly int     defaultEncKeyLength  = (int)AvMonitor.AvKeyLength.AvLen2048;

        public static string defaultDll = "Av337CryptokiD.dll";

        public SettingPage()
        {
            InitializeComponent();
            // Loaded fires each time the page enters the frame, not only once, so the controls are
            // refilled from the config on every visit.
            Loaded += Window_Loaded;
        }

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
            Cursor = Cursors.Wait;
            // The certificate list is refreshed before the config is read, so it shows the folder
            // contents even when config loading then fails.
            ShowIntermediateList();
			// A failed reload ends the application, as a failed first load in MainWindow does,
			// after a modal dialog.
			if (!((MainWindow)Application.Current.MainWindow).stGlobal.LoadConfig())
			{
			    MessagePage msgPage = new MessagePage
			    {
                    ErrorText = {Text = "Помилка при завантаженні налаштувань. Программа буде завершена."},
			    };
                msgPage.ShowDialog();
                Application.Current.Shutdown();
				return;
			}
            // Every visit overwrites the controls with Config values, so text that was typed
            // earlier but not saved is replaced.
            tWorkingDirPfx.Text = GetPfxDirPath();
            tProxyHost.Text = ((MainWindow)Application.Current.MainWindow).stGlobal.Config.ProxyHost;
            // A port of 0 means no port is set and is shown as an empty box; btnSave_Click stores
            // 0 again when the box is left empty.
            if (((MainWindow)Application.Current.MainWindow).stGlobal.Config.ProxyPort != 0)
                tProxyPort.Text = ((MainWindow)Application.Current.MainWindow).stGlobal.Config.ProxyPort.ToString();
            else tProxyPort.Text = "";
            // A null or empty login or password becomes an empty string, so the boxes never
            // receive null.
            if (!String.IsNullOrEmpty(((MainWindow)Application.Current.MainWindow).stGlobal.Config.ProxyLogin))
                tProxyLogin.Text = ((MainWindow)Application.Current.MainWindow).stGlobal.Config.ProxyLogin;
            else tProxyLogin.Text = "";
            if (!String.IsNullOrEmpty(((MainWindow)Application.Current.MainWindow).stGlobal.Config.ProxyPass))
                tProxyPass.Password = ((MainWindow)Application.Current.MainWindow).stGlobal.Config.ProxyPass;
            else tProxyPass.Password = "";
            // When the value changes, setting IsChecked raises chSystemProxy_Checked or
            // _Unchecked, which enables or disables the manual proxy boxes to match.
            chSystemProxy.IsChecked = ((MainWindow)Application.Current.MainWindow).stGlobal.Config.SystemProxy;
            tTSPServerUrl.Text = ((MainWindow)Application.Current.MainWindow).stGlobal.Config.TSPServerUrl;
            chReqSecondCert.IsChecked = ((MainWindow)Application.Current.MainWindow).stGlobal.Config.ReqSecondCert;
            chAddSigner.IsChecked = ((MainWindow)Application.Current.MainWindow).stGlobal.Config.AddSigner;

            Cursor = Cursors.Arrow;
		}

        /// <summary>
        /// Returns the stored folder without trailing backslashes. For example, a stored C:\Keys\
        /// is returned as C:\Keys.
        /// </summary>
        public static string GetPfxDirPath()
        {
            char[] charsToTrim = { '\\' }; ;
            return ((MainWindow)Application.Current.MainWindow).stGlobal.Config.PfxDirPath.TrimEnd(charsToTrim);
        }

        /// <summary>
        /// Empty input clears the stored folder. Otherwise the path is stored with exactly one
        /// trailing backslash, but only if the folder exists; a missing folder leaves the old value
        /// in place and shows no message.
        /// </summary>
        public static void SetPfxDirPath(string directoryName)
        {
            if (string.IsNullOrEmpty(directoryName))
            {
                ((MainWindow)Application.Current.MainWindow).stGlobal.Config.PfxDirPath = "";
            }
            else
            {
                // Example: C:\Keys\\ becomes C:\Keys, is checked for existence, and is stored as
                // C:\Keys\.
                directoryName = directoryName.TrimEnd('\\');
                if (Directory.Exists(directoryName))
                {
                    ((MainWindow)Application.Current.MainWindow).stGlobal.Config.PfxDirPath = directoryName + "\\";
                }
            }
        }

        /// <summary>
        /// Deletes the selected file from the intermediate folder after confirmation. The button is
        /// enabled only while exactly one item is selected, so SelectedItems[0] and SelectedItem
        /// name the same file.
        /// </summary>
        private void btnDelTrusted_Click(object sender, EventArgs e)
		{
          // The question shows the selected file name, and a false result ends the handler without
          // deleting.
          if ((new ConfirmPage { IQuestion = { Text = "Ви впевнені, що хочете видалити кореневий сертифікат" }, IMessage = { Text = lbTrusted.SelectedItems[0] + "?" } }).ShowDialog() == false)
                return;

            string p = MainWindow.IntermediateDir;
            // If the intermediate folder is missing, the error is queued and the list is left as
            // it is.
            if (!(Directory.Exists(p)))
			{
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(delegate()
                {
                    MessagePage msgPage = new MessagePage
                    {
                        ErrorText = { Text = "Помилка доступу до каталогу кореневих сертифікатів. " },
                    };
                    msgPage.ShowDialog();
                }));
                return;
			}
            try
            {
                // The list holds bare file names, so the full path is the folder, which already
                // ends with a separator, followed by the selected name.
                File.Delete(p + lbTrusted.SelectedItem);
            }
            catch (Exception)
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(delegate()
                {
                    MessagePage msgPage = new MessagePage
                    {
                        ErrorText = { Text = "Неможливо видалити файл сертифіката. Імовірно у Вас недостатньо прав для виконання цієї операції." },
                    };
                    msgPage.ShowDialog();
                }));
            }
            // The list is refreshed after a failed delete as well, which keeps it matching the
            // folder and turns the delete button off.
            ShowIntermediateList();
		}

		/// <summary>
		/// Adds a user-chosen certificate file to the intermediate folder after a chain of checks.
		/// Each failing check queues its own message and returns before anything is copied.
		/// </summary>
		private void btnAddTrusted_Click(object sender, EventArgs e)
		{
			// Создаем диалог открытия файла
			OpenFileDialog ofd = new OpenFileDialog();
            ofd.Title = "Виберіть кореневий сертифікат";
            ofd.Filter = "Сертифікат (*.cer; *.crt)|*.cer;*.crt|Всі файли (*.*)|*.*";

			if (ofd.ShowDialog() == true)
			{
                // The target folder is created before the checks run, so it can exist afterwards
                // even when the file is rejected.
                string p = MainWindow.IntermediateDir;
            	if (!(Directory.Exists(p)))
			    {
				    Directory.CreateDirectory(p);
			    }
                // Duplicates are found by file name only: a different certificate under a name
                // already present is refused, while the same certificate under a new name passes
                // this check.
                if (File.Exists(p + Path.GetFileName(ofd.FileName)))
                {
                    Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(delegate()
                    {
                        MessagePage msgPage = new MessagePage
                        {
                            ErrorText = { Text = "Даний файл сертифіката вже доданий до кореневих." },
                        };
                        msgPage.ShowDialog();
                    }));
                    return;
                }

                BridaVia.Certificate c=null;
            	try
            	{
                    // The whole file is read into memory. An oversized file surfaces as
                    // OutOfMemoryException and unrecognised content as CertificateException.
                    c = new BridaVia.Certificate(File.ReadAllBytes(ofd.FileName));
                }
				catch(OutOfMemoryException)
            	{
                    Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(delegate()
                    {
                        MessagePage msgPage = new MessagePage
                        {
                            ErrorText = { Text = "Файл сертифіката надто великий. Переконайтесь у правильності вибору файлу." },
                        };
                        msgPage.ShowDialog();
                    }));
                    return;
            	}
				catch(BridaVia.CertificateException)
            	{
                    Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(delegate()
                    {
                        MessagePage msgPage = new MessagePage
                        {
                            ErrorText = { Text = "Файл сертифіката пошкоджено або не розпізнано." },
                        };
                        msgPage.ShowDialog();
                    }));
                    return;
            	}
            	// Only certificates marked as CA that are not self-signed get past this check and
            	// the next one.
            	if (!c.isCA())
            	{
                    Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(delegate()
                    {
                        MessagePage msgPage = new MessagePage
                        {
                            ErrorText = { Text = "Сертифікат не є кореневим і не може бути доданий." },
                        };
                        msgPage.ShowDialog();
                    }));
                    return;
            	}
            	if (c.isSelfSigned())
            	{
                    Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(delegate()
                    {
                        MessagePage msgPage = new MessagePage
                        {
                            ErrorText = { Text = "Сертифікат самопідписаний і не може бути доданий." },
                        };
                        msgPage.ShowDialog();
                    }));
                    return;
            	}
            	// The issuer is looked up by authority key identifier when the certificate has
            	// one, otherwise by issuer DN, in a store built only from the trusted folder.
            	var aki = c.getAuthorityKeyIdentifier();
            	byte[] ci = null;
            	// Temporary store, filled below with the shipped trusted certificates and used
            	// only for this lookup.
            	BridaVia.Certificates.CertstoreCms cc = new BridaVia.Certificates.CertstoreCms(null);
				// TrustedDir ends with a separator, so GetDirectoryName returns the folder itself
				// and the existence check is made on that folder.
				if (!(Directory.Exists(Path.GetDirectoryName(MainWindow.TrustedDir))))
			    {
				    Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(delegate()
                    {
                        MessagePage msgPage = new MessagePage
                        {
                            ErrorText = { Text = "Помилка доступу до довірених сертифікатів. Зверніться до адміністратора." },
                        };
                        msgPage.ShowDialog();
                    }));
                    return;
			    }
                // Each file in the trusted folder is parsed and added. A file that fails to parse
                // or add is skipped without a message, so it does not stop the check.
                foreach (var fileName in Directory.EnumerateFiles(MainWindow.TrustedDir))
				{
                	try
                	{
                    	BridaVia.Certificate cert = new BridaVia.Certificate(fileName);
                    	cc.addCertificate(cert.getEncoded());
                	}
                	catch(Exception)
                	{}
                }
            	// The first argument of findCertificate differs between the key identifier lookup
            	// and the issuer DN lookup.
            	if (aki != null)
            	    ci = ((BridaVia.Certificates.CertificateFinder)cc).findCertificate(1, aki);
            	else ci = ((BridaVia.Certificates.CertificateFinder)cc).findCertificate(2, c.getIssuerDN());
            	// A null result means no trusted certificate matched the issuer, so the file is
            	// refused.
            	if (ci == null)
            	{
                    Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(delegate()
                    {
                        MessagePage msgPage = new MessagePage
                        {
                            ErrorText = { Text = "Кореневий сертифікат не може бути доданий, для нього не знайдено довірений сертифікат." },
                        };
                        msgPage.ShowDialog();
                    }));
                    return;
            	}

            	try
				{
                    // The copy does not overwrite. Any failure shows the same message about
                    // insufficient rights.
                    File.Copy(ofd.FileName, p + Path.GetFileName(ofd.FileName));
                }
                catch (Exception)
                {
                    Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(delegate()
                    {
                        MessagePage msgPage = new MessagePage
                        {
                            ErrorText = { Text = "Неможливо додати файл сертифіката. Імовірно у Вас недостатньо прав для виконання цієї операції." },
                        };
                        msgPage.ShowDialog();
                    }));
                    return;
                }
                ShowIntermediateList();
			}
		}

        /// <summary>
        /// Refills the list with .cer and .crt names from the intermediate folder, compared
        /// case-insensitively by lowercasing the path; if the folder does not exist, the old items
        /// stay. Either way the selection is cleared and the delete button disabled, so a new
        /// selection is needed before deleting.
        /// </summary>
        private void ShowIntermediateList()
        {
            if (Directory.Exists(MainWindow.IntermediateDir))
            {
                // получаем список сертификатов (обычно имеют расширение .cer
                // реже - .crt)
                List<string> lst = Directory.EnumerateFiles(MainWindow.IntermediateDir)
                    .Where(file => file.ToLower().EndsWith(".cer") || file.ToLower().EndsWith(".crt")).ToList();
                lbTrusted.Items.Clear();

                // отображаем список загруженных сертификатов в lbTrusted
                foreach (string f in lst)
                {
                    // Only the file name is shown; btnDelTrusted_Click rebuilds the full path from
                    // the folder.
                    lbTrusted.Items.Add(Path.GetFileName(f));
                }
            }
            btnDelTrusted.IsEnabled = false;
            lbTrusted.SelectedItem = null;
        }

        /// <summary>
        /// This is the only navigation handler here that records the settings page as currentpage
        /// before showing the info page.
        /// </summary>
        private void InfoClick(object sender, RoutedEventArgs e)
        {
            ((MainWindow)Application.Current.MainWindow).currentpage = this;

            InfoPage page = ((MainWindow)Application.Current.MainWindow).infopage;
           ((MainWindow)Application.Current.MainWindow).frame.Content = page;
		}
        /// <summary>
        /// Each button switches the frame to a page instance created once in the MainWindow
        /// constructor, so the page keeps its state across switches.
        /// </summary>
        private void Button_ClickGen(object sender, RoutedEventArgs e)
        {
            ((MainWindow)Application.Current.MainWindow).frame.Content = ((MainWindow)Application.Current.MainWindow).genpage;
        }
        private void Button_ClickReq(object sender, RoutedEventArgs e)
        {
            ((MainWindow)Application.Current.MainWindow).frame.Content = ((MainWindow)Application.Current.MainWindow).reqpage;
        }
        private void Button_ClickCert(object sender, RoutedEventArgs e)
        {
            ((MainWindow)Application.Current.MainWindow).frame.Content = ((MainWindow)Application.Current.MainWindow).certpage;


        }
        private void Button_ClickSign(object sender, RoutedEventArgs e)
        {

           ((MainWindow)Application.Current.MainWindow).frame.Content = ((MainWindow)Application.Current.MainWindow).signpage;
        }
        private void Button_ClickCheck(object sender, RoutedEventArgs e)
        {

            ((MainWindow)Application.Current.MainWindow).frame.Content = ((MainWindow)Application.Current.MainWindow).checkpage;
        }
        private void Button_ClickEncrypt(object sender, RoutedEventArgs e)
        {

            ((MainWindow)Application.Current.MainWindow).frame.Content = ((MainWindow)Application.Current.MainWindow).encryptpage;
        }
        private void Button_ClickDecrypt(object sender, RoutedEventArgs e)
        {

            ((MainWindow)Application.Current.MainWindow).frame.Content = ((MainWindow)Application.Current.MainWindow).decryptpage;
        }
        private void Button_ClickSettings(object sender, RoutedEventArgs e)
        {
        }

		/// <summary>
		/// Sends one request to the Web API server-time endpoint. The host and port come from the
		/// saved config, but the proxy comes from the current, unsaved boxes, so proxy values can
		/// be tried before saving.
		/// </summary>
		private void btnCheckProxy_Click(object sender, RoutedEventArgs e)
		{
			var request4 = WebRequest.Create(new Uri("http://" + ((MainWindow)Application.Current.MainWindow).stGlobal.Config.WebApiHost + ":" + ((MainWindow)Application.Current.MainWindow).stGlobal.Config.WebApiPort + "/api/info/servertime")) as HttpWebRequest;
			// k stays 0 when the port box is empty, and the proxy below is then built with port 0.
			int k = 0;
			try
			{
				if (tProxyPort.Text != "")
				k = Convert.ToInt32(tProxyPort.Text);
			}
			catch (Exception)
			{
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(delegate()
                {

                    MessagePage msgPage = new MessagePage
                    {
                        ErrorText = { Text = "Вказано некоректний порт проксі сервера. Перевірте налаштування. " },
                    };
                    msgPage.ShowDialog();
                }));
                tProxyPort.Focus();
                return;
			}
			try
			{
				// A 2000 ms timeout makes an unreachable server or proxy fail after about two
				// seconds instead of the default 100 seconds.
				request4.Timeout = 2000;
				// With system proxy unchecked and the host box empty, no proxy is assigned and the
				// request keeps its default proxy.
				if (!chSystemProxy.IsChecked.Value)
				{
					if (tProxyHost.Text != "")
					{
						request4.Proxy = new WebProxy(tProxyHost.Text, k);
						// Credentials are attached whenever a host is given, even when login and
						// password are empty.
						request4.Proxy.Credentials = new NetworkCredential(tProxyLogin.Text, tProxyPass.Password);
					}
				}
				else
				{
					request4.Proxy = WebRequest.GetSystemWebProxy();
				}
				// An error status, a timeout or a connection failure throws and leads to the
				// failure message; only a successful response reaches the success message.
				var response4 = request4.GetResponse();

                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(delegate()
                {
                    MessagePage msgPage = new MessagePage
                    {
                        Title = "Успіх",
                        imError = { Visibility = Visibility.Hidden }, 
                        imOk = { Visibility = Visibility.Visible }, 
                        ErrorText = { Text = "Перевірку виконано успішно." },

                    };
                    msgPage.ShowDialog();

                }));
			
				// The response is closed at once; the success dialog is only queued and appears
				// after this handler returns.
				response4.Close();
			}
			catch (Exception)
			{
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(delegate()
                {
                    MessagePage msgPage = new MessagePage
                    {
                        ErrorText = { Text = "Перевірка пройдена невдало." },
                    };
                    msgPage.ShowDialog();
                }));
			}
		}

        /// <summary>
        /// Checking system proxy disables the four manual proxy boxes. Their text stays in the
        /// controls, but Save does not read them while the box is checked.
        /// </summary>
        private void chSystemProxy_Checked(object sender, RoutedEventArgs e)
        {
            tProxyHost.IsEnabled = false;
            tProxyLogin.IsEnabled = false;
            tProxyPass.IsEnabled = false;
            tProxyPort.IsEnabled = false;
        }

        private void chSystemProxy_Unchecked(object sender, RoutedEventArgs e)
        {
            tProxyHost.IsEnabled = true;
            tProxyLogin.IsEnabled = true;
            tProxyPass.IsEnabled = true;
            tProxyPort.IsEnabled = true;
        }

        /// <summary>
        /// Lets the user pick the PFX folder with the newer folder picker where the platform
        /// supports it, otherwise with the Forms folder browser. Cancelling keeps the old text. The
        /// result always gets one trailing backslash, so picking C:\Keys gives C:\Keys\.
        /// </summary>
        private void btnSetPfx_Click(object sender, RoutedEventArgs e)
        {
            string result = "";
            char[] charsToTrim = { '\\' }; ;
            string oldFileName = tWorkingDirPfx.Text;
            if (Microsoft.WindowsAPICodePack.Dialogs.CommonFileDialog.IsPlatformSupported)
            {
                var dialog = new Microsoft.WindowsAPICodePack.Dialogs.CommonOpenFileDialog();
                dialog.EnsureReadOnly = true;
                dialog.IsFolderPicker = true;
                dialog.AllowNonFileSystemItems = false;  
                dialog.Multiselect = false;
                try
                {
                    // GetDirectoryName of C:\Keys\ is C:\Keys, so the dialog opens on the current
                    // folder. Text that makes the call throw leaves the dialog without an initial
                    // folder.
                    dialog.InitialDirectory = Path.GetDirectoryName(tWorkingDirPfx.Text);
                }
                catch (Exception) { }
                dialog.Title = "Вибрати робочу папку";
                if (dialog.ShowDialog() == Microsoft.WindowsAPICodePack.Dialogs.CommonFileDialogResult.Ok)
                {
                    result = dialog.FileName.TrimEnd(charsToTrim);
                }
                else
                {
                    result = oldFileName.TrimEnd(charsToTrim);
                }
            }
            else
            {
                var dialog = new System.Windows.Forms.FolderBrowserDialog();
                dialog.SelectedPath = Path.GetDirectoryName(tWorkingDirPfx.Text);
                dialog.Description = "Вибрати робочу папку";
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    result = dialog.SelectedPath.TrimEnd(charsToTrim);
                }
                else
                {
                    result = oldFileName.TrimEnd(charsToTrim);
                }
            }
            tWorkingDirPfx.Text = result + "\\";
        }

        /// <summary>
        /// Copies the controls into the shared Config in a fixed order, then writes it with
        /// SaveConfig. A rejected value returns early; fields already copied by then stay changed
        /// in memory, but nothing is written.
        /// </summary>
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            // An empty box clears the stored folder. A non-empty box must name an existing folder,
            // or Save stops here before any other setting is changed.
            if (String.IsNullOrEmpty(tWorkingDirPfx.Text))
            {
                ///--- PfxDir setting
                SetPfxDirPath(tWorkingDirPfx.Text);
                ///--- End - PfxDir setting
            }
            else
            {
                if (!Directory.Exists(tWorkingDirPfx.Text))
                {
                    Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(delegate()
                    {
                        MessagePage msgPage = new MessagePage
                        {
                            ErrorText = { Text = "Вказаний робочий каталог PFX не існує. Перевірте налаштування. " },
                        };
                        msgPage.ShowDialog();
                    }));
                    tWorkingDirPfx.Focus();
                    return;      
                }
                else
                {
                    ///--- PfxDir setting
                    SetPfxDirPath(tWorkingDirPfx.Text);
                    ///--- End - PfxDir setting
                }
            }
            ((MainWindow)Application.Current.MainWindow).stGlobal.Config.SystemProxy = chSystemProxy.IsChecked.Value;
            
            // With a manual proxy, host, port, login and password are copied from the boxes. With
            // the system proxy, only host and port are derived, and login and password keep their
            // stored values.
            if (!chSystemProxy.IsChecked.Value)
            {
                ((MainWindow)Application.Current.MainWindow).stGlobal.Config.ProxyHost = tProxyHost.Text;
                if (!String.IsNullOrEmpty(tProxyPort.Text))
                {
                    try
                    {
                        // The port must parse as an integer from 0 to 65535: 8080 is stored, 70000
                        // is refused, and non-numeric text throws into the catch, which shows the
                        // same message. An empty box stores 0.
                        if (Convert.ToInt32(tProxyPort.Text) < 0 || Convert.ToInt32(tProxyPort.Text) > 65535)
                        {
                            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(delegate()
                            {
                                MessagePage msgPage = new MessagePage
                                {
                                    ErrorText = { Text = "Вказано некоректний порт проксі сервера. Перевірте налаштування. " },
                                };
                                msgPage.ShowDialog();
                            }));
                            tProxyPort.Focus();
                            return;      
                        }
                        ((MainWindow)Application.Current.MainWindow).stGlobal.Config.ProxyPort = Convert.ToInt32(tProxyPort.Text);
                    }
                    catch (Exception)
                    {
                        Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(delegate()
                        {
                            MessagePage msgPage = new MessagePage
                            {
                                ErrorText = { Text = "Вказано некоректний порт проксі сервера. Перевірте налаштування. " },
                            };
                            msgPage.ShowDialog();
                        }));
                        tProxyPort.Focus();
                        return;      
                    
                    }
                }
                else {
                    ((MainWindow)Application.Current.MainWindow).stGlobal.Config.ProxyPort = 0;
                }
                ((MainWindow)Application.Current.MainWindow).stGlobal.Config.ProxyLogin = tProxyLogin.Text;
                ((MainWindow)Application.Current.MainWindow).stGlobal.Config.ProxyPass = tProxyPass.Password;
            }
            else
            {
                // Asks the system proxy which proxy it would use for a fixed external HTTPS
                // address. When no proxy applies, GetProxy returns that address itself, so a host
                // still containing the probe's domain name means no proxy, and host and port are
                // cleared.
                IWebProxy proxy = WebRequest.GetSystemWebProxy();
                string sProxy = proxy.GetProxy(new Uri("https://www.google.com.ua")).Host;
                if (!sProxy.Contains("google"))
                {
                    ((MainWindow)Application.Current.MainWindow).stGlobal.Config.ProxyHost = sProxy;
                    ((MainWindow)Application.Current.MainWindow).stGlobal.Config.ProxyPort = proxy.GetProxy(new Uri("https://www.google.com.ua")).Port;
                }
                else
                {
                    ((MainWindow)Application.Current.MainWindow).stGlobal.Config.ProxyHost = "";
                    ((MainWindow)Application.Current.MainWindow).stGlobal.Config.ProxyPort = 0;
                }
            }
            ((MainWindow)Application.Current.MainWindow).stGlobal.Config.TSPServerUrl = tTSPServerUrl.Text;
            ((MainWindow)Application.Current.MainWindow).stGlobal.Config.ReqSecondCert = chReqSecondCert.IsChecked.Value;
            ((MainWindow)Application.Current.MainWindow).stGlobal.Config.AddSigner = chAddSigner.IsChecked.Value;

            // Only SaveConfig failures are caught here, and the success dialog is queued only
            // after it returns normally.
            try
            {
                ((MainWindow)Application.Current.MainWindow).stGlobal.SaveConfig();

            }
            catch (Exception)
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(delegate()
                {
                    MessagePage msgPage = new MessagePage
                    {
                        ErrorText = { Text = "Помилка при збереженні файлу. Впевніться, що Вам надані відповідні права." },
                    };
                    msgPage.ShowDialog();
                }));
                return;      
            
            }

            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(delegate()
            {
                MessagePage msgPage = new MessagePage
                {
                    Title = "Успіх",
                    imError = { Visibility = Visibility.Hidden}, 
                    imOk = { Visibility = Visibility.Visible}, 
                    ErrorText = { Text = "Налаштування успішно збережені." },
                };
                msgPage.ShowDialog();
            }));
        }

        /// <summary>
        /// Blocks typed text that contains any non-digit: 8 is allowed, 8a is rejected.
        /// </summary>
        private void tProxyPort_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = regex.IsMatch(e.Text);
        }

        /// <summary>
        /// Space does not reach PreviewTextInput in a WPF text box, so it is blocked here by key
        /// instead.
        /// </summary>
        private void tProxyPort_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Space) { e.Handled = true; }
        }

        private void tProxyHost_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Space) { e.Handled = true; }
        }

        /// <summary>
        /// Typed host text may contain only letters, digits, underscore, hyphen and dot.
        /// </summary>
        private void tProxyHost_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = regexDNS.IsMatch(e.Text);
        }

        /// <summary>
        /// Delete is enabled only for exactly one selected item; no selection or several selected
        /// items disable it.
        /// </summary>
        private void LbTrusted_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (lbTrusted.SelectedItems.Count == 1)
            {
                btnDelTrusted.IsEnabled = true;
            }
            else
            {
                btnDelTrusted.IsEnabled = false;
            }
        }
    }
}
