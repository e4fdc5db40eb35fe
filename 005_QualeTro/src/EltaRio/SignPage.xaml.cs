/*
 * A WPF page that signs one or more user-chosen files with a certificate from a PFX directory or a
 * PKCS#11 token and writes each signature as a .p7s file into a folder the user picks. The
 * certificate list is rebuilt from both sources on load and each time the key drop-down opens,
 * dropping self-issued certificates. It is bound to cbKey by DN text, and btnSignDoc_Click finds
 * the chosen entry again by that text. The file list is filled by btnFileToSignPath_Click and read
 * by btnSignDoc_Click, which checks every file, builds one KeyManager and signs the files in
 * order. When the AddSigner setting is on, an existing .p7s is first verified by
 * ValidateSignSilent and then co-signed instead of being signed as plain data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Controls;
using System.Windows;
using Microsoft.Win32;
using System.Windows.Threading;
using System.Linq;
using System.Windows.Data;
using Forms=System.Windows.Forms;

using BridaVia;
using BridaVia.Certificates;
using BridaVia.KeyStores;
using BridaVia.Algorithms;
using System.Windows.Documents;
using System.Windows.Media;

namespace EltaRio
{
    /// <summary>
    /// Interaction logic for SignPage.xaml
    /// </summary>
    public partial class SignPage : Page
    {
        /// <summary>
        /// Certificates offered in cbKey, in the same order as its items. It stays null if the PFX
        /// directory is missing when the page loads, and btnSignDoc_Click checks for that null
        /// before using it.
        /// </summary>
        private List<DnCertificateContainer> allCerts = null;
        /// <summary>
        /// Re-read from the config in both loading paths and passed as a filter to the PFX and
        /// token certificate queries.
        /// </summary>
        private string algOidPrefix = null;           // Загальний префікс алгоритмів із конфіга
        /// <summary>
        /// Files picked for signing, with no duplicates. It is emptied by the clear button, by a
        /// missing or empty file during checking, and after a batch that signs at least one file.
        /// </summary>
        private List<string> fileNames;               // Перелік файлів для підписання
      


        public SignPage()
        {
            // The file list must exist before any click handler runs, so it is created here rather
            // than in Window_Loaded.
            InitializeComponent();
            fileNames = new List<string>();
            // Loaded fires each time the page enters the visual tree, so the certificate list is
            // rebuilt whenever the frame shows this page again.
            Loaded += Window_Loaded;
        }
      
        // Вивід перелік ключів
        void Window_Loaded(object sender, RoutedEventArgs e)
        {
            algOidPrefix = ((MainWindow)System.Windows.Application.Current.MainWindow).stGlobal.Config.AlgOidPrefix;
            if (((MainWindow)System.Windows.Application.Current.MainWindow).stGlobal.Config.AddSigner)  // Додавати підписанта як одержувача
            {
                // The warning label shows only while the AddSigner setting is on. That setting
                // also decides later whether .p7s inputs are co-signed.
                labelAttention.Visibility = Visibility.Visible;
            }
            else
            {
                labelAttention.Visibility = Visibility.Hidden;
            }

            var certDnList = new List<DnCertificateContainer>();

            // Without the PFX directory the method returns before token certificates are read.
            // cbKey then stays unbound and allCerts stays null.
            if (!Directory.Exists(SettingPage.GetPfxDirPath()))
            {
                // BeginInvoke queues the dialog on the dispatcher, so it opens after this handler
                // has returned.
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, (ThreadStart)delegate ()
                {
                    var messagepage = new MessagePage();

                    messagepage.ErrorText.Text = "Помилка доступу до робочого каталогу PFX. \nПеревірте налаштування.";
                    messagepage.ShowDialog();
                });

                return;
            }

            certDnList.AddRange(PfxKeyManager.GetCertificateList(SettingPage.GetPfxDirPath(), KeyStore.USAGE_SIGN, algOidPrefix));

            // завантаження сертифікатів із токена
            List<DnCertificateContainer> tokenCertificates = new List<DnCertificateContainer>();

            // A PKCS#11 failure is reported but not rethrown. The token list stays empty and the
            // PFX certificates are still offered.
            try
            {
                tokenCertificates = TokenKeyManager.GetCertificateList(KeyStore.USAGE_SIGN, algOidPrefix);
            }
            catch (CryptoModuleException)
            {
                MessagePage.Show("Помилка при роботі з бібліотекою PKCS#11.", (MainWindow)System.Windows.Application.Current.MainWindow); 
            }

            certDnList.AddRange(tokenCertificates);
            // Drops every certificate whose issuer DN matches its subject DN element by element,
            // which are the self-issued ones.
            allCerts = certDnList.Where(certDn => !(certDn.Cer.getIssuerDN()).SequenceEqual(certDn.Cer.getSubjectDN())).ToList();

            // The items are the DN strings projected from allCerts in the same order, so item i of
            // cbKey describes allCerts[i].
            var binding = new Binding
            {
                Source = allCerts.Select(x => x.Dn).ToList()
            };
            cbKey.SetBinding(ComboBox.ItemsSourceProperty, binding);

            // Source is the list built just above, so this branch is entered and the first
            // certificate is preselected.
            if (binding.Source != null)
            {
                cbKey.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Stores this page in the main window's currentpage field before the shared infopage
        /// replaces it in the frame.
        /// </summary>
        private void InfoClick(object sender, RoutedEventArgs e)
        {
            ((MainWindow)System.Windows.Application.Current.MainWindow).currentpage = this;
            var page = ((MainWindow)System.Windows.Application.Current.MainWindow).infopage;
            ((MainWindow)System.Windows.Application.Current.MainWindow).frame.Content = page;
        }

        /// <summary>
        /// This and the other navigation handlers put page instances held by the main window into
        /// its frame, so those pages are reused rather than created again.
        /// </summary>
        private void Button_ClickGen(object sender, RoutedEventArgs e)
        {
            ((MainWindow)System.Windows.Application.Current.MainWindow).frame.Content = ((MainWindow)System.Windows.Application.Current.MainWindow).genpage;
        }
        private void Button_ClickCert(object sender, RoutedEventArgs e)
        {
            ((MainWindow)System.Windows.Application.Current.MainWindow).frame.Content = ((MainWindow)System.Windows.Application.Current.MainWindow).certpage;
        }
        private void Button_ClickReq(object sender, RoutedEventArgs e)
        {
            ((MainWindow)System.Windows.Application.Current.MainWindow).frame.Content = ((MainWindow)System.Windows.Application.Current.MainWindow).reqpage;
        }

        private void Button_ClickSign(object sender, RoutedEventArgs e)
        {
        }
        private void Button_ClickCheck(object sender, RoutedEventArgs e)
        {
            ((MainWindow)System.Windows.Application.Current.MainWindow).frame.Content = ((MainWindow)System.Windows.Application.Current.MainWindow).checkpage;
        }
        private void Button_ClickEncrypt(object sender, RoutedEventArgs e)
        {
            ((MainWindow)System.Windows.Application.Current.MainWindow).frame.Content = ((MainWindow)System.Windows.Application.Current.MainWindow).encryptpage;
        }
        private void Button_ClickDecrypt(object sender, RoutedEventArgs e)
        {
            ((MainWindow)System.Windows.Application.Current.MainWindow).frame.Content = ((MainWindow)System.Windows.Application.Current.MainWindow).decryptpage;
        }
        private void Button_ClickSettings(object sender, RoutedEventArgs e)
        {
            ((MainWindow)System.Windows.Application.Current.MainWindow).frame.Content = ((MainWindow)System.Windows.Application.Current.MainWindow).settingpage;
        }

        /// <summary>
        /// Puts the chosen path into the text box only. The list that signing reads is filled by
        /// btnFileToSignPath_Click.
        /// </summary>
        private void btnSetPfx_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Title = "Підписати документ";

            if (dialog.ShowDialog() == true)
            {
                tbFileToSignPath.Text = dialog.FileName;
            }
        }

        /// <summary>
        /// Checks every file and the key first, then asks for an output folder, builds one
        /// KeyManager and signs the files in order. Any error stops the rest of the batch, and
        /// files already written stay on disk.
        /// </summary>
        private void btnSignDoc_Click(object sender, RoutedEventArgs e)
        {
            // An empty list stops here, before any certificate or folder is looked at.
            if (fileNames.Count == 0)
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, (ThreadStart)delegate ()
                {
                    var messagepage = new MessagePage();

                    messagepage.ErrorText.Text = "Не вказано файли для накладання підпису";
                    messagepage.ShowDialog();
                    // This return only leaves the queued delegate.
                    return;
                });
                // Focus moves at once, before the queued dialog opens.
                tbFileToSignPath.Focus();

                return;
            }

            // All files are checked before any is signed, and the first bad file stops the whole
            // click.
            foreach(string fileName in fileNames)
            { 
                // A missing file clears the whole selection, so the user has to pick the files
                // again.
                if (!File.Exists(fileName))
                {
                    Dispatcher.BeginInvoke(DispatcherPriority.Normal, (ThreadStart)delegate ()
                    {
                        var messagepage = new MessagePage();

                        messagepage.ErrorText.Text = "Файл для накладання підпису " + Path.GetFileName(fileName) + " не існує.";
                        messagepage.ShowDialog();
                    });

                    tbFileToSignPath.Focus();
                    tbFileToSignPath.Text = "";
                    fileNames.Clear();
                    return;
                }

                FileInfo fi = new FileInfo(fileName);
                // Zero-length files are refused and also clear the selection.
                if (fi.Length == 0)
                {
                    Dispatcher.BeginInvoke(DispatcherPriority.Normal, (ThreadStart)delegate ()
                    {
                        var messagepage = new MessagePage();

                        messagepage.ErrorText.Text = "Вибрано порожній файл для накладання підпису: \n" + Path.GetFileName(fileName);
                        messagepage.ShowDialog();
                    });

                    tbFileToSignPath.Text = "";
                    fileNames.Clear();
                    return;
                }

                // 209715200 bytes is 200 × 1024 × 1024, the 200 MB in the message. A file of
                // exactly 209715200 bytes passes and one byte more fails, but only when chAddFile
                // asks for the content to be embedded. This failure keeps the file list.
                if (fi.Length > 209715200)  // чи обмеження розміру файлу
                {
                    if (chAddFile.IsChecked == true)  // файл буде вкладений у підпис
                    {
                        {
                            Dispatcher.BeginInvoke(DispatcherPriority.Normal, (ThreadStart)delegate ()
                            {
                                new MessagePage
                                {
                                    ErrorText = { Text = "Неможливо вкласти в конверт файл, розмір якого більше 200 МБ: \n" + Path.GetFileName(fileName) }
                                }.ShowDialog();

                            });
                            tbFileToSignPath.Focus();
                            return;
                        }
                    }
                }
            }

            // The key is found by matching cbKey.Text against each DN, taking the first match. The
            // result is -1 when allCerts is null or no DN matches the text, for example when no
            // certificates were found.
            int pos = allCerts == null ? -1 : allCerts.FindIndex(x => x.Dn == cbKey.Text);
            if (pos < 0)
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, (ThreadStart)delegate ()
                {
                    var messagepage = new MessagePage();

                    messagepage.ErrorText.Text = "Не вибрано ключ для підписання";
                    messagepage.ShowDialog();
                });
                cbKey.Focus();

                return;
            }

            // The folder dialog starts in the directory of the path shown in the text box.
            System.Windows.Forms.FolderBrowserDialog folderBrowserDialog1 = new System.Windows.Forms.FolderBrowserDialog();
            folderBrowserDialog1.SelectedPath = Path.GetDirectoryName(tbFileToSignPath.Text);
            folderBrowserDialog1.Description = "Вибрати папку для збереження підписів";
            // Cancelling the folder dialog ends the click quietly and keeps the current selection.
            if (folderBrowserDialog1.ShowDialog() == Forms.DialogResult.OK)
            {
                // Container is passed to TokenKeyManager and GetSignedData as it is, and cast to
                // string for PfxKeyManager.
                var certDn = allCerts[pos].Cer;
                var certId = allCerts[pos].Container;

                // визначення ключування
                KeyManager manager;

                // IsOnToken decides which KeyManager is built. If construction fails, a message is
                // shown and the click returns before any file is read.
                if (allCerts[pos].IsOnToken)
                {
                    try
                    {
                        manager = new TokenKeyManager(certId);
                    }
                    catch (CryptoModuleException ex)
                    {
                        Dispatcher.BeginInvoke(DispatcherPriority.Normal, (ThreadStart)delegate ()
                        {
                            var messagepage = new MessagePage();

                            // DisplayErrorMessage turns the exception message into the text shown
                            // to the user.
                            messagepage.ErrorText.Text = CryptoModuleException.DisplayErrorMessage(ex.Message);

                            messagepage.ShowDialog();
                        });

                        return;
                    }
                    catch (Exception ex)
                    {
                        Dispatcher.BeginInvoke(DispatcherPriority.Normal, (ThreadStart)delegate ()
                        {
                            var messagepage = new MessagePage();

                            messagepage.ErrorText.Text = ex.Message;
                            messagepage.ShowDialog();
                        });
              
                        return;
                    }
                }
                else
                {
                    try
                    {
                        manager = new PfxKeyManager((string)allCerts[pos].Container, false);
                    }
                    catch (CryptoModuleException)
                    {
                        Dispatcher.BeginInvoke(DispatcherPriority.Normal, (ThreadStart)delegate ()
                        {
                            var messagepage = new MessagePage();

                            messagepage.ErrorText.Text = "Проблеми при роботі з pfx-контейнером. Можливо файл пошкоджено.";
                            messagepage.ShowDialog();
                        });

                        return;
                    }
                    catch (Exception ex)
                    {
                        Dispatcher.BeginInvoke(DispatcherPriority.Normal, (ThreadStart)delegate ()
                        {
                            var messagepage = new MessagePage();

                            messagepage.ErrorText.Text = ex.Message;
                            messagepage.ShowDialog();
                        });

                        return;
                    }
                }

                // Only files whose signature was written are added here. Their count decides which
                // summary message appears.
                List<string> fileNamesSigned = new List<string>(); // підписані файли

                // A DsAlgorithmException from any file in the batch ends up in the outer catch,
                // which reports a certificate and algorithm mismatch.
                try
                {
                    // Read once for the whole batch.
                    bool addSigner = ((MainWindow)System.Windows.Application.Current.MainWindow).stGlobal.Config.AddSigner; // Додавати підписанта як одержувача

                    // inputFileName selects the data to sign. null means the file itself. An empty
                    // string means an existing .p7s that carries its content. A path means the
                    // document the user chose for a detached .p7s.
                    foreach(string fileName in fileNames)
                    {
                        System.IO.FileStream input;
                        string inputFileName = null;
                        CmsAdvanced existingCms = null;

                        // The extension test is ordinal, so a name ending in ".P7S" is signed as
                        // ordinary data.
                        if ((Path.GetExtension(fileName) == ".p7s") && (addSigner))
                        {
                            try
                            {
                                // ValidateSignSilent throws ArgumentException when the user
                                // cancels choosing the signed document, and that file is skipped
                                // without a message. Any other exception is treated like a failed
                                // check.
                                inputFileName = ValidateSignSilent(fileName);
                            }
                            catch (ArgumentException)
                            {
                                continue;
                            }
                            catch (Exception)
                            {
                                inputFileName = null;
                            }

                            // null means the envelope could not be parsed or did not verify. This
                            // dialog opens directly rather than through BeginInvoke, so the loop
                            // waits for it before skipping the file.
                            if (inputFileName == null)
                            {
                                MessagePage mp = new MessagePage();
                                StringBuilder sb = new StringBuilder();

                                sb.Append(String.Format("Файл підпису :\r\n{0}", fileName));
                                sb.Append(String.Format(" пошкоджено або не розпізнано.\r\n"));
                                sb.Append(String.Format("Його підпис наступним підписантом виконано не буде.\r\n"));
                                mp.ErrorText.Text = sb.ToString();
                                mp.ShowDialog();
                                continue;
                            }

                            try
                            {
                                // The envelope is parsed again for co-signing. If that fails, the
                                // error is ignored and existingCms stays null.
                                existingCms = new CmsAdvanced(File.ReadAllBytes(fileName), new InternationalAlgFactory());
                            }
                            catch
                            {

                            }
                        }

                        if (inputFileName == null)
                        {
                            input = File.OpenRead(fileName);
                        }
                        else if (inputFileName == "")
                        {
                            // An envelope that carries its content needs no outside stream, so a
                            // null stream is passed to GetSignedData.
                            input = null;
                        }
                        else
                        {
                            input = File.OpenRead(inputFileName);
                        }

                        // using accepts a null resource and skips Dispose in that case.
                        using (input)
                        {
                            try
                            {
                                // проврека з вибраним файлом
                                if (!string.IsNullOrEmpty(inputFileName))
                                {

                                    // For a detached envelope the embed option does not apply, and
                                    // the user is warned that the first signer fixed the envelope
                                    // format.
                                    if (chAddFile.IsChecked == true)  // файл не буде вкладений у підпис
                                    {
                                        MessagePage mp = new MessagePage();

                                        mp.Title = "Попередження";
                                        mp.imError.Visibility = Visibility.Collapsed;
                                        mp.imOk.Visibility = Visibility.Collapsed;
                                        mp.imWarning.Visibility = Visibility.Visible;
                                        StringBuilder sb = new StringBuilder();
                                        sb.Append(String.Format("У підписаний конверт \r\n{0}", fileName));
                                        sb.Append(String.Format(" файл вкладений не буде.\r\n"));
                                        sb.Append(String.Format("Формат конверту задається першим підписантом.\r\n"));
                                        mp.ErrorText.Text = sb.ToString();
                                        mp.ShowDialog();
                                    }
                                }

                                // existingCms is null for ordinary files. The three check boxes
                                // choose whether to embed the content, add all certificates and
                                // add a timestamp.
                                var signedData =
                                    manager.GetSignedData(existingCms, input, chAddFile.IsChecked == true, certDn, certId, chAddAllCerts.IsChecked == true,
                                        chAddTimeSt.IsChecked == true);

                               
                                // A null result ends the whole batch without a summary.
                                if (signedData == null)
                                    return;

                                // збереження результатів підписування
                                try
                                {
                                    // The output keeps the full input name and adds .p7s. For
                                    // example, a.txt becomes a.txt.p7s and doc.p7s becomes
                                    // doc.p7s.p7s.
                                    string fileSignedName = Path.Combine(folderBrowserDialog1.SelectedPath, Path.GetFileName(fileName) + ".p7s");
                                 
                                    // Confirming the overwrite breaks out of the loop and the file
                                    // is replaced. Declining asks for another folder and checks
                                    // the new name again. Cancelling that dialog ends the batch. A
                                    // newly chosen folder is used for the remaining files too.
                                    while (File.Exists(fileSignedName))
                                    {
                                        ConfirmPage cp = new ConfirmPage { IQuestion = { Text = "Такий файл підпису вже існує і буде перезаписаний." }, IMessage = { Text = "" } };

                                        if (cp.ShowDialog() == false)   // Not "rewrite"
                                        {
                                            folderBrowserDialog1 = new System.Windows.Forms.FolderBrowserDialog();
                                            folderBrowserDialog1.SelectedPath = Path.GetDirectoryName(tbFileToSignPath.Text);
                                            folderBrowserDialog1.Description = "Вибрати папку для збереження підписів";

                                            if (folderBrowserDialog1.ShowDialog() == Forms.DialogResult.OK)
                                            {
                                                fileSignedName = Path.Combine(folderBrowserDialog1.SelectedPath, Path.GetFileName(fileName) + ".p7s");
                                                continue;
                                            }
                                            else
                                            {
                                                return;
                                            }
                                        }
                                        else
                                        {
                                            break;
                                        }
                                    }

                                    // If writing fails, the catch reports it and ends the batch,
                                    // and files already written stay on disk.
                                    File.WriteAllBytes(fileSignedName, signedData);

                                }
                                catch (Exception)
                                {
                                    Dispatcher.BeginInvoke(DispatcherPriority.Normal, (ThreadStart)delegate ()
                                    {
                                        var messagepage = new MessagePage();

                                        messagepage.ErrorText.Text = "Помилка при збереженні файлу. Впевніться, що Вам надані відповідні права.";
                                        messagepage.ShowDialog();
                                    });

                                    return;
                                }

                                // A file counts as signed only after its .p7s has been written.
                                fileNamesSigned.Add(fileName);

                            }
                            catch (CryptoModuleException ex)
                            {
                                // A cancellation by the user is not reported, but it still ends
                                // the batch.
                                if (ex.ErrorId != (int)ErrorCodes.ERR_CANCELED_BY_USER)
                                {
                                    Dispatcher.BeginInvoke(DispatcherPriority.Normal, (ThreadStart)delegate ()
                                    {
                                        var messagepage = new MessagePage();

                                        messagepage.ErrorText.Text = CryptoModuleException.DisplayErrorMessage(ex.Message);

                                        messagepage.ShowDialog();
                                    });
                                }

                                return;
                            }
                            catch (KeyStoreException)
                            {

                                Dispatcher.BeginInvoke(DispatcherPriority.Normal, (ThreadStart)delegate ()
                                {
                                    var messagepage = new MessagePage();

                                    messagepage.ErrorText.Text = "Помилка роботи з носієм.";
                                    messagepage.ShowDialog();
                                });

                                return;

                            }
                            catch (Exception ex)
                            {
                                Dispatcher.BeginInvoke(DispatcherPriority.Normal, (ThreadStart)delegate ()
                                {
                                    var messagepage = new MessagePage();

                                    messagepage.ErrorText.Text = ex.Message;
                                    messagepage.ShowDialog();
                                });

                                return;
                            }
                        }
                    }
                }
                catch (DsAlgorithmException)
                {
                    Dispatcher.BeginInvoke(DispatcherPriority.Normal, (ThreadStart)delegate ()
                    {
                        MessagePage mp = new MessagePage();
                        mp.ErrorText.Text = String.Format("Сертифікат не відповідає алгоритму підпису");
                        mp.ShowDialog();
                    });
                    return;
                }

                // Nothing is reported if every file was skipped.
                if (fileNamesSigned.Count == 0)
                {
                    return;
                }
 

                if (fileNamesSigned.Count == 1)
                {
                    Dispatcher.BeginInvoke(DispatcherPriority.Normal, (ThreadStart)delegate ()
                     {
                         MessagePage mp = new MessagePage
                         {
                             imError = { Visibility = Visibility.Collapsed },
                             imOk = { Visibility = Visibility.Visible },
                             Title = "Успiшно"
                         };
                         StringBuilder sb = new StringBuilder();
                         // The name shown comes from the text box, which holds the full path when
                         // a single file was picked.
                         sb.Append(String.Format("Підпис створено і збережено:\r\n{0}", Path.GetFileName(tbFileToSignPath.Text) + ".p7s"));
                         mp.ErrorText.Text = sb.ToString();
                         mp.ShowDialog();
                     });

                    // After a successful batch the selection is cleared so the same files are not
                    // signed twice by accident.
                    fileNamesSigned.Clear();
                    fileNames.Clear();
                    tbFileToSignPath.Text = "";
                    return;
                }
                else
                {

                    {
                        // sb is captured by the queued delegate, which builds the message when it
                        // runs.
                        StringBuilder sb = new StringBuilder();
                        sb.Append("Підписи створено і збережено у відповідних файлах *.p7s.");
                        Dispatcher.BeginInvoke(DispatcherPriority.Normal, (ThreadStart)delegate ()
                        {
                            new MessagePage
                            {
                                imError = { Visibility = Visibility.Collapsed },
                                imOk = { Visibility = Visibility.Visible },
                                Title = "Успіх",
                                ErrorText = { Text = sb.ToString() }
                            }.ShowDialog();

                        });
                    }

                    // After a successful batch the selection is cleared, as in the single-file
                    // case.
                    fileNamesSigned.Clear();
                    fileNames.Clear();
                    tbFileToSignPath.Text = "";
                }
            }
        }

        // Перевірка підпису, що накладається (проба вхідних параметрів)
        private string ValidateSignSilent(string filename)
        {
            // Returns null if the envelope cannot be parsed or does not verify. Returns an empty
            // string for a verified envelope that carries its content, and the chosen document's
            // path for a verified detached one. Throws ArgumentException if the user cancels
            // choosing that document.
            byte[] signedData = File.ReadAllBytes(filename);

            CmsAdvanced cms;
            try
            {
                cms = new CmsAdvanced(signedData, new InternationalAlgFactory());
            }
            catch (DsDataCorruptedException)
            {
                return null;
            }
            catch
            {
                return null;
            }

            try
            {
                // Verification needs verifyBegin, then verifyUpdate for detached content, then
                // verifyAll, in that order.
                cms.verifyBegin(null);
            }
            catch (DsAlgorithmException)
            {
                return null;
            }

            FileStream inputStream = null;
            string inputFileName = null;

            // A detached signature needs its document streamed through verifyUpdate before
            // verifyAll can succeed.
            if (!cms.isContentAttached())
            {
                OpenFileDialog dialog = new OpenFileDialog();

                dialog.Title = "Виберіть документ, для якого сформовано підпис " + Path.GetFileName(filename);
               
                if (dialog.ShowDialog() != true)
                {
                    throw new ArgumentException();
                }
                
                // The chunk size is the buffLength value held by the shared check page.
                int buffLength = ((MainWindow)System.Windows.Application.Current.MainWindow).checkpage.buffLength;
                byte[] buff = new byte[buffLength];
                inputFileName = dialog.FileName;

                using (inputStream = File.OpenRead(dialog.FileName))
                {
                    int dataLength = 0;
                    long fileSize = new FileInfo(dialog.FileName).Length;

                    // Reads until the byte count reaches the file size. Full chunks are passed as
                    // they are, and a short read is copied into an array of exactly its length.
                    // For example, with buffLength 4096 a 10000-byte file goes through as 4096,
                    // 4096 and 1808 bytes.
                    while (dataLength < fileSize)
                    {
                        int r = inputStream.Read(buff, 0, buffLength);
                        dataLength += r;

                        if (r == buffLength)
                        {
                            cms.verifyUpdate(buff);
                        }
                        else
                        {
                            byte[] buffer = new byte[r];
                            Array.Copy(buff, 0, buffer, 0, r);
                            cms.verifyUpdate(buffer);
                        }
                    }
                }
            }
            else
            {
                inputFileName = "";
            }

            try
            {
                // The document path is returned only if the whole signature verifies.
                if (cms.verifyAll())
                {
                    return inputFileName;
                }

                return null;
            }
            catch (DsInvalidOperationException)
            {
            }

            return null;
        }

        private void cbKey_DropDownOpened(object sender, EventArgs e)
        {
            // Repeats the loading done in Window_Loaded each time the list opens. The rebinding
            // resets the selection to the first certificate.
            algOidPrefix = ((MainWindow)System.Windows.Application.Current.MainWindow).stGlobal.Config.AlgOidPrefix;

            var certDnList = new List<DnCertificateContainer>();

            if (!Directory.Exists(SettingPage.GetPfxDirPath()))
            {

                Dispatcher.BeginInvoke(DispatcherPriority.Normal, (ThreadStart)delegate ()
                {
                    var messagepage = new MessagePage();

                    messagepage.ErrorText.Text = "Помилка доступу до робочого каталогу PFX. \nПеревірте налаштування.";
                    messagepage.ShowDialog();
                });

                return;
            }

            certDnList.AddRange(PfxKeyManager.GetCertificateList(SettingPage.GetPfxDirPath(), KeyStore.USAGE_SIGN, algOidPrefix));

            // завантаження сертифікатів із токена
            List<DnCertificateContainer> tokenCertificates = new List<DnCertificateContainer>();
            try
            {
                tokenCertificates = TokenKeyManager.GetCertificateList(KeyStore.USAGE_SIGN, algOidPrefix);
            }
            catch (CryptoModuleException)
            {
                MessagePage.Show("Помилка при роботі з бібліотекою PKCS#11.", (MainWindow)System.Windows.Application.Current.MainWindow);
            }

            certDnList.AddRange(tokenCertificates);
            // Self-issued certificates are removed here as well, so the list has the same contents
            // as after loading.
            allCerts = certDnList.Where(certDn => !(certDn.Cer.getIssuerDN()).SequenceEqual(certDn.Cer.getSubjectDN())).ToList();
            var binding = new Binding
            {
                Source = allCerts.Select(x => x.Dn).ToList()
            };
            cbKey.SetBinding(ComboBox.ItemsSourceProperty, binding);

            if (binding.Source != null)
            {
                // cbKey.Text now holds the first DN, so the lookup below finds that certificate.
                cbKey.SelectedIndex = 0;

                int pos = allCerts.FindIndex(x => x.Dn == cbKey.Text);
                if (pos >= 0)
                {
                    // Passes the preselected certificate to CertPage.GetCertificateStatus.
                    CertPage.GetCertificateStatus(allCerts[pos].Cer);
                }
            }
        }


        private void cbKey_DropDownClosed(object sender, EventArgs e)
        {
            // Finds the text box inside cbKey's template and removes any highlighted selection
            // from it, leaving the caret at the start.
            var textBox = (System.Windows.Controls.TextBox)GetDescendantByType(cbKey, typeof(System.Windows.Controls.TextBox));
            textBox.SelectionStart = 0;
            textBox.SelectionLength = 0;
        }

        /// <summary>
        /// Depth-first search that returns the first visual whose runtime type equals type exactly,
        /// so subclasses do not match.
        /// </summary>
        private static Visual GetDescendantByType(Visual element, Type type)
        {
            if (element == null)
            {
                return null;
            }
            // A match is by exact type, and the element passed in can itself be the match.
            if (element.GetType() == type)
            {
                return element;
            }
            Visual foundElement = null;
            // ApplyTemplate builds the template's children if they are not built yet, so the walk
            // below can see them.
            if (element is FrameworkElement)
            {
                (element as FrameworkElement).ApplyTemplate();
            }
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
            {
                Visual visual = VisualTreeHelper.GetChild(element, i) as Visual;
                foundElement = GetDescendantByType(visual, type);
                if (foundElement != null)
                {
                    break;
                }
            }
            return foundElement;
        }

        /// <summary>
        /// Adds the picked files to the list without clearing it first, so several picks add up.
        /// Paths already in the list are left out, and one message reports them.
        /// </summary>
        private void btnFileToSignPath_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Multiselect = true;
            dialog.Title = "Підписати документ";

            if (dialog.ShowDialog() == true)
            {
                bool SomeFileAlreadlyExists = false;

                foreach(string fileName in dialog.FileNames)
                {
                    // Contains compares exact strings, so the same file under a different spelling
                    // of its path is added again.
                    if( fileNames.Count==0|| (!fileNames.Contains(fileName)))
                    {
                        fileNames.Add(fileName);
                    }
                    else
                    {
                        SomeFileAlreadlyExists = true;
                    }
                }

                // For example, a list of a and b followed by picking b and c gives a, b and c,
                // shows one duplicate message and sets the text to the count 3.
                if (SomeFileAlreadlyExists)
                {

                    Dispatcher.BeginInvoke(DispatcherPriority.Normal, (ThreadStart)delegate ()
                    {
                        var messagepage = new MessagePage();

                        messagepage.ErrorText.Text = "Одні й ті самі файли не дублюються";
                        messagepage.ShowDialog();
                    });
                }

                if (fileNames.Count == 1)
                {
                    // With one file in the list, the text box shows that file's full path.
                    tbFileToSignPath.Text = dialog.FileName;
                }
                else
                {
                    tbFileToSignPath.Text = String.Format("Вибрано файлів: {0}", fileNames.Count);
                }
             
            }
        }

        /// <summary>
        /// Clears both the shown text and the list that signing reads, so the two stay in step.
        /// </summary>
        private void btnClearPath_Click(object sender, RoutedEventArgs e)
        {
            tbFileToSignPath.Text = "";
            fileNames.Clear();
        }
    }
}
