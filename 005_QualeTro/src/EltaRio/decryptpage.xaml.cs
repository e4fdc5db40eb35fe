/*
 * A WPF page that decrypts CMS enveloped files. Choosing a file reads it, rejects empty or
 * oversized files, parses it and prints how many recipients it has. The decrypt button parses the
 * file again from the path in the text box. It then gathers encryption certificates from the PFX
 * directory and the PKCS#11 token and matches them against the envelope's recipient identifiers.
 * It opens the matching key and writes the plaintext to a file the user picks, taken either from
 * inside the envelope or from a separate data file. Errors and success are shown as MessagePage
 * dialogs queued on the dispatcher, and the other buttons switch MainWindow's frame to pages held
 * in its fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using BridaVia;
using Microsoft.Win32;

namespace EltaRio
{
    /// <summary>
    ///     Логика взаимодействия для DecryptPage.xaml
    /// </summary>
    public partial class DecryptPage : Page
    {
        /// <summary>
        /// Passed together with Purpose.Encrypt to both the PFX and the token certificate lookups
        /// in btnDecDoc_Click.
        /// </summary>
        private string algOidPerfix;

        public DecryptPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Stores this page in MainWindow.currentpage before the frame shows the info page, so
        /// MainWindow holds a reference to the page that was open before.
        /// </summary>
        private void InfoClick(object sender, RoutedEventArgs e)
        {
            ((MainWindow) Application.Current.MainWindow).currentpage = this;
            var infopage = ((MainWindow) Application.Current.MainWindow).infopage;
            ((MainWindow) Application.Current.MainWindow).frame.Content = infopage;
        }

        /// <summary>
        /// Each navigation handler replaces the frame content with the page object stored in the
        /// matching MainWindow field.
        /// </summary>
        private void Button_ClickGen(object sender, RoutedEventArgs e)
        {
            ((MainWindow) Application.Current.MainWindow).frame.Content =
                ((MainWindow) Application.Current.MainWindow).genpage;
        }

        private void Button_ClickReq(object sender, RoutedEventArgs e)
        {
            ((MainWindow) Application.Current.MainWindow).frame.Content =
                ((MainWindow) Application.Current.MainWindow).reqpage;
        }


        private void Button_ClickCert(object sender, RoutedEventArgs e)
        {
            ((MainWindow) Application.Current.MainWindow).frame.Content =
                ((MainWindow) Application.Current.MainWindow).certpage;
        }

        private void Button_ClickSign(object sender, RoutedEventArgs e)
        {
            ((MainWindow) Application.Current.MainWindow).frame.Content =
                ((MainWindow) Application.Current.MainWindow).signpage;
        }

        private void Button_ClickCheck(object sender, RoutedEventArgs e)
        {
            ((MainWindow) Application.Current.MainWindow).frame.Content =
                ((MainWindow) Application.Current.MainWindow).checkpage;
        }

        private void Button_ClickEncrypt(object sender, RoutedEventArgs e)
        {
            ((MainWindow) Application.Current.MainWindow).frame.Content =
                ((MainWindow) Application.Current.MainWindow).encryptpage;
        }

        private void Button_ClickDecrypt(object sender, RoutedEventArgs e)
        {
        }

        private void Button_ClickSettings(object sender, RoutedEventArgs e)
        {
            ((MainWindow) Application.Current.MainWindow).frame.Content =
                ((MainWindow) Application.Current.MainWindow).settingpage;
        }

        /// <summary>
        /// Only reports on the chosen envelope. No parsed state is kept here apart from the path in
        /// tbFileToDecPath, which btnDecDoc_Click reads again later.
        /// </summary>
        private void btnFileToDecPath_Click(object sender, RoutedEventArgs e)
        {
            // Clears the previous report first, so a cancelled or rejected choice leaves no output
            // from an earlier file.
            tbResDec.Text = "";
            var fileDialog = new OpenFileDialog
            {
                Title = "Виберіть файл шифрованого конверту",
                Filter = "Шифрований конверт (*.p7e)|*.p7e|Всі файли (*.*)|*.*"
            };

            var dialogResult = fileDialog.ShowDialog();

            // ShowDialog returns a nullable bool. Only true means a file was chosen; cancelling
            // gives false and nothing else happens.
            if (dialogResult == true)
            {
                tbFileToDecPath.Text = fileDialog.FileName;

                var fileInfo = new FileInfo(tbFileToDecPath.Text);
                // An empty file is rejected before any read. Unlike the later checks, this one
                // leaves the path in the text box.
                if (fileInfo.Length == 0)
                {
                    // BeginInvoke queues the dialog on the UI dispatcher, so it opens after this
                    // handler has returned instead of blocking inside it.
                    Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(() =>
                    {
                        new MessagePage {ErrorText = {Text = "Файл конверту порожній"}}.ShowDialog();
                    }));
                    return;
                }

                // Math.Pow(2, 31) is 2147483648 bytes, which is 2 GB. A file of 2147483649 bytes
                // is rejected, while one of exactly 2147483648 bytes passes. File.ReadAllBytes
                // below loads the whole file into one array and cannot read files over 2 GB.
                if (fileInfo.Length > Math.Pow(2, 31))
                {
                    Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(() =>
                    {
                        new MessagePage {ErrorText = {Text = "Файл конверту більше 2Гб"}}.ShowDialog();
                    }));

                    // Clearing the path makes btnDecDoc_Click fail its File.Exists check until a
                    // new file is chosen.
                    tbFileToDecPath.Text = "";
                    tbFileToDecPath.Focus();
                    return;
                }

                var data = File.ReadAllBytes(tbFileToDecPath.Text);

                CmsEnveloped env;

                try
                {
                    // Any exception thrown while parsing is reported as a damaged or unrecognised
                    // envelope.
                    env = new CmsEnveloped(data);
                }
                catch (Exception)
                {
                    Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(() =>
                    {
                        new MessagePage
                        {
                            ErrorText = {Text = "Файл конверту пошкоджено або не розпізнано"}
                        }.ShowDialog();
                    }));

                    tbFileToDecPath.Text = "";
                    tbFileToDecPath.Focus();
                    return;
                }

                tbResDec.Text = "Шифрований конверт " + Path.GetFileName(tbFileToDecPath.Text) + "\r\n";
                // The count shown here is the number of recipients whose keys can open the
                // envelope. btnDecDoc_Click loops over the same range.
                var recNum = env.getRecipientCount();

                tbResDec.Text += string.Format("Всього абонентів для розшифровування: {0}\r\n", recNum);
            }
        }

        /// <summary>
        /// Re-reads and parses the envelope and collects candidate certificates from the PFX
        /// directory and the token. It decrypts with the first certificate whose identifier matches
        /// a recipient. Any error ends the handler, and the "key not found" message appears only if
        /// no certificate matched.
        /// </summary>
        private void btnDecDoc_Click(object sender, RoutedEventArgs e)
        {
            // Checks whatever path the text box holds now, not necessarily the file validated by
            // btnFileToDecPath_Click. For that reason the size checks do not guard this read.
            if (!File.Exists(tbFileToDecPath.Text))
            {
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(() =>
                {
                    new MessagePage
                    {
                        ErrorText =
                        {
                            Text = "Вкажіть коректний шлях до файлу шифрованого конверту."
                        }
                    }.ShowDialog();
                }));
                tbFileToDecPath.Focus();
                return;
            }

            CmsEnveloped env;
            try
            {
                env = new CmsEnveloped(File.ReadAllBytes(tbFileToDecPath.Text));
            }
            catch (Exception)
            {
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(() =>
                {
                    new MessagePage
                    {
                        ErrorText = {Text = "Файл конверту пошкоджено або не розпізнано"}
                    }.ShowDialog();
                }));
                tbFileToDecPath.Focus();
                return;
            }
            // This empty list is replaced by the PFX lookup result below.
            var certslist = new List<DnCertificateContainer>();

            // A missing PFX directory stops the whole operation, even if a token with a suitable
            // key is attached.
            if (!Directory.Exists(SettingPage.GetPfxDirPath()))
            {
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(() =>
                {
                    new MessagePage
                    {
                        ErrorText =
                        {
                            Text =
                                "Помилка доступу до робочого каталогу PFX. \nПеревірте налаштування."
                        }
                    }.ShowDialog();
                }));
                return;
            }

            certslist = PfxKeyManager.GetCertificateList(SettingPage.GetPfxDirPath(), Purpose.Encrypt, algOidPerfix);

            // Starting with an empty list lets a PKCS#11 failure show its message and then carry
            // on with the PFX certificates alone.
            List<DnCertificateContainer> certsOnToken = new List<DnCertificateContainer>();
            try
            {
                certsOnToken = TokenKeyManager.GetCertificateList(Purpose.Encrypt, algOidPerfix);
            }
            catch (CryptoModuleException)
            {
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(() =>
                {
                    new MessagePage {ErrorText = {Text = "Помилка доступу до бібліотеки PKCS#11."}}.ShowDialog();
                }));
            }

            // PFX certificates come first, then token certificates, and the matching loop tries
            // them in that order.
            certslist.AddRange(certsOnToken);

            // Position i in idsList is recipient i in the envelope. That position is passed on as
            // certInd, so the two must stay aligned.
            var idsList = new List<byte[]>();
            var recCount = env.getRecipientCount();
            for (var i = 0; i < recCount; i++)
            {
                var rec = env.getRecipient(i);
                idsList.Add(rec.getRecipientIdentifier());
            }

            var isfinded = false;
            foreach (var record in certslist)
            {
                // FindIndex returns the first recipient whose identifier this certificate accepts,
                // or -1 if none does. For example, with three recipients where the certificate
                // matches the second, certInd is 1.
                var certInd = idsList.FindIndex(x => record.Cer.isMyIdentifier(x));
                if (certInd >= 0)
                {
                    // The final "not found" message depends only on this flag. A match counts even
                    // if opening the key or decrypting later fails.
                    isfinded = true;

                    KeyManager keyManager;

                    // IsOnToken decides whether the container name is opened on the PKCS#11 token
                    // or as a PFX container.
                    try
                    {
                        if (record.IsOnToken)
                        {
                            keyManager = new TokenKeyManager(record.Container);
                        }
                        else
                        {
                            keyManager = new PfxKeyManager(record.Container, false);
                        }
                    }
                    catch (CryptoModuleException)
                    {
                        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(() =>
                        {
                            new MessagePage
                            {
                                ErrorText =
                                {
                                    Text =
                                        "Помилка при роботі з контейнером або носієм."
                                }
                            }.ShowDialog();
                        }));
                        return;
                    }
                    catch (Exception ex1)
                    {
                        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(() =>
                        {
                            new MessagePage
                            {
                                ErrorText =
                                {
                                    Text =
                                        ex1.Message
                                }
                            }.ShowDialog();
                        }));
                        return;
                    }

                    var decryptedData = new byte[0];
                    // Attached content is decrypted in memory from the envelope itself. Otherwise
                    // the ciphertext sits in a separate file that the user must pick.
                    if (env.isContentAttached())
                    {
                        var saveFile = new SaveFileDialog();
                        saveFile.Title = "Зберегти розшифрований документ";

                        // The suggested output name drops a trailing ".p7e", so "report.pdf.p7e"
                        // becomes "report.pdf". The check is case-sensitive, so "report.pdf.P7E"
                        // is kept unchanged.
                        var fn = Path.GetFileName(tbFileToDecPath.Text);
                        if (fn.EndsWith(".p7e"))
                        {
                            saveFile.FileName = fn.Remove(fn.Length - 4);
                        }
                        else
                        {
                            saveFile.FileName = fn;
                        }

                        saveFile.Filter = "Всі файли (*.*)|*.*";
                        var dr = saveFile.ShowDialog();
                        // Cancelling the save dialog returns before any decryption is attempted.
                        if (dr == true)
                        {
                            try
                            {
                                // certInd tells the key manager which recipient entry in the
                                // envelope to use with this certificate and container.
                                decryptedData = keyManager.DecryptAttachedData(env, certInd, record.Cer,
                                    record.Container);
                            }
                            catch (CryptoModuleException ex)
                            {
                                // A cancellation reported by the crypto module ends the handler
                                // with no message.
                                if (ex.ErrorId == (int)ErrorCodes.ERR_CANCELED_BY_USER) return;
                                // Other crypto errors are shown with text built from the error id
                                // by CryptoModuleException.ErrorIdToMessage and
                                // DisplayErrorMessage.
                                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(() =>
                                {
                                    new MessagePage
                                    {
                                        ErrorText =
                                        {
                                            Text = "Розшифровування не виконано. " +
                                                   CryptoModuleException.DisplayErrorMessage(
                                                       CryptoModuleException.ErrorIdToMessage(ex.ErrorId))
                                        }
                                    }.ShowDialog();
                                }));

                                return;
                            }
                            catch (Exception)
                            {
                                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(() =>
                                {
                                    new MessagePage {ErrorText = {Text = "Розшифровування не виконано."}}.ShowDialog();
                                }));
                                return;
                            }

                            // The output file is written only after decryption succeeds, so a
                            // failed decryption creates no file.
                            try
                            {
                                File.WriteAllBytes(saveFile.FileName, decryptedData);
                            }
                            catch (Exception)
                            {
                                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(() =>
                                {
                                    new MessagePage
                                    {
                                        ErrorText =
                                        {
                                            Text =
                                                "Помилка при збереженні файлу. Впевніться, що Вам надані відповідні права."
                                        }
                                    }.ShowDialog();
                                }));
                                return;
                            }

                            // The same MessagePage is reused for success by hiding the error icon,
                            // showing the OK icon and changing the title.
                            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(() =>
                            {
                                new MessagePage
                                {
                                    imError =
                                    {
                                        Visibility = Visibility.Hidden
                                    },
                                    imOk =
                                    {
                                        Visibility = Visibility.Visible
                                    },
                                    Title = "Успiшно",
                                    ErrorText =
                                    {
                                        Text =
                                            string.Format("Розшифрований документ успішно збережено: \r\n{0}.",
                                                Path.GetFileName(saveFile.FileName))
                                    }
                                }.ShowDialog();
                            }));

                            tbResDec.Text += string.Format("Розшифрований документ: {0}\r\n",
                                Path.GetFileName(saveFile.FileName));
                            // Stops the loop after the first attached decryption succeeds. The
                            // not-found check below is then skipped because isfinded is already
                            // true.
                            break;
                        }
                        else return;
                    }
                    else
                    {
                        // Two dialogs follow, first for the ciphertext file and then for the
                        // output file. Cancelling either one ends the handler.
                        var fileDialog = new OpenFileDialog
                        {
                            Title = "Виберіть файл із шифрованими даними (*.enc)",
                            Filter = "Файл шифрованих даних (*.enc)|*.enc|Всі файли (*.*)|*.*"
                        };

                        var dialogResult = fileDialog.ShowDialog();
                        if (!(dialogResult == true)) return;
                        var fileName = fileDialog.FileName;

                        var saveFile = new SaveFileDialog();

                        saveFile.Title = "Зберегти розшифрований документ";

                        // The output name is suggested from the envelope's file name, not from the
                        // chosen data file.
                        var fn = Path.GetFileName(tbFileToDecPath.Text);
                        if (fn.EndsWith(".p7e"))
                        {
                            saveFile.FileName = fn.Remove(fn.Length - 4);
                        }
                        else saveFile.FileName = fn;

                        saveFile.Filter = "Всі файли (*.*)|*.*";
                        dialogResult = saveFile.ShowDialog();
                        if (!(dialogResult == true)) return;
                        var fileName4 = saveFile.FileName;

                        try
                        {
                            // DecryptDetachedData reads fileName and writes fileName4 itself, so
                            // nothing is returned or written here.
                            keyManager.DecryptDetachedData(env, certInd, record.Cer, fileName, fileName4,
                                record.Container);
                        }
                        catch (CryptoModuleException ex)
                        {
                            // As in the attached branch, a user cancellation reported by the
                            // crypto module ends the handler silently.
                            if (ex.ErrorId == (int)ErrorCodes.ERR_CANCELED_BY_USER) return;
                            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(() =>
                            {
                                new MessagePage
                                {
                                    ErrorText =
                                    {
                                        Text = "Розшифровування не виконано. " +
                                               CryptoModuleException.DisplayErrorMessage(
                                                   CryptoModuleException.ErrorIdToMessage(ex.ErrorId))
                                    }
                                }.ShowDialog();
                            }));
                            return;
                        }
                        catch (Exception)
                        {
                            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(() =>
                            {
                                new MessagePage
                                {
                                    ErrorText =
                                    {
                                        Text = "Розшифровування не виконано. "
                                    }
                                }.ShowDialog();
                            }));
                            return;
                        }

                        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(() =>
                        {
                            new MessagePage
                            {
                                imError =
                                {
                                    Visibility = Visibility.Hidden
                                },
                                imOk =
                                {
                                    Visibility = Visibility.Visible
                                },
                                Title = "Успiшно",
                                ErrorText =
                                {
                                    Text = string.Format("Розшифрований документ успішно збережено: \r\n{0}.",
                                        Path.GetFileName(fileName4))
                                }
                            }.ShowDialog();
                        }));

                        // Unlike the attached branch, no break follows here, so the foreach
                        // continues with the remaining certificates in certslist.
                        tbResDec.Text += string.Format("Розшифрований документ: {0}\r\n", Path.GetFileName(fileName4));
                    }
                }
            }

            // Reached with the flag unset only when no certificate matched any recipient
            // identifier. Every failure after a match returns earlier.
            if (!isfinded)
            {
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(() =>
                {
                    new MessagePage
                    {
                        ErrorText =
                        {
                            Text =
                                "Не знайдено відповідний ключ для розшифровування.\nПереконайтесь, що носій під'єднано або вірно вказано робочий каталог PFX"
                        }
                    }.ShowDialog();
                }));
                
            }
        }
    }
}
