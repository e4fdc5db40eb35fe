/*
 * Runs a WPF page that encrypts files the user picks for a chosen set of recipient certificates.
 * On load it fills allCerts and the list box in the same order from the .crt and .cer files in the
 * configured recipient folder. The add and delete handlers keep those two lists matched while
 * copying certificate files into, or deleting them from, that folder. The encrypt handler maps the
 * selected list items back to allCerts by position and builds one enveloped structure per file. It
 * writes either a single .p7e holding the data, or a .p7e plus an .enc file with the encrypted
 * content. The other handlers collect file names, keep the selection count and swap the main
 * window's frame to shared pages.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using AdmModels = CAWebApi.Model;
using AdmClient = CAWebApi.Client;
using System.Windows.Controls;

using BridaVia.Algorithms;

namespace EltaRio
{
    public partial class EncryptPage
    {
        /// <summary>
        /// The size is a multiple of 16, so a full read leaves no partial block for the detached
        /// encryption loop to carry over.
        /// </summary>
        private readonly int buffLength = 16777216; // 16 MB

        /// <summary>
        /// Kept in step with lstRecepients.Items, so index j in the list box is the certificate at
        /// allCerts[j]. btnEncDoc_Click relies on that match.
        /// </summary>
        List<DnCertificateContainer> allCerts = new List<DnCertificateContainer>();
        private string algOidPrefix;

        /// <summary>
        /// Creates the recipient and file lists before the Loaded handler or any click can touch
        /// them. The counter label starts at "0", and the selection handler adjusts it by deltas
        /// from then on.
        /// </summary>
        public EncryptPage()
        {
            InitializeComponent();
            recepients = new List<DnCertificateContainer>();
            fileNames = new List<string>();
            lCount.Content = recepients.Count.ToString();
            Loaded += Window_Loaded;
        }


        /// <summary>
        /// Rebuilds the recipient list from disk. Both collections are cleared first, so a repeated
        /// Loaded event (WPF can raise it again when the page is re-shown in the frame) rebuilds
        /// the list instead of adding duplicates.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            allCerts.Clear();
            lstRecepients.Items.Clear();
            algOidPrefix = ((MainWindow)Application.Current.MainWindow).stGlobal.Config.AlgOidPrefix;
            BridaVia.Certificate cert;
            string recipPath = ((MainWindow)Application.Current.MainWindow).stGlobal.Config.RecipDirPath;
            // When the configured folder is missing, an error dialog is queued and the list stays
            // empty.
            if (!Directory.Exists(recipPath))
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(() => { new MessagePage { ErrorText = { Text = "Помилка доступу до каталогу абонентів. Перевірте файл конфігурації." } }.ShowDialog(); }));
                return;
            }
            // .crt files are read before .cer files, and each accepted certificate is appended to
            // allCerts and then to the list box. This keeps the two in the same order.
            foreach (string fn in Directory.EnumerateFiles(recipPath, "*.crt"))
            {
                try
                {
                    cert = new BridaVia.Certificate(fn);
                    // A certificate whose key-usage value shares no bit with the mask 56 is left
                    // out. The same test is repeated when adding recipients and again just before
                    // encrypting.
                    if ((cert.getKu() & 56) == 0)
                    {
                        continue;
                    }
                    // Self-signed certificates are never offered as recipients.
                    if (cert.isSelfSigned())
                    {
                        continue;
                    }
                    // The list entry is labelled with the subject CN and carries the parsed
                    // certificate for later use.
                    allCerts.Add(new DnCertificateContainer(cert.getSubjectName("CN"), cert, "", false) { });
                    lstRecepients.Items.Add(allCerts[allCerts.Count - 1]);
                }
                catch (Exception ex)
                {

                }
            }
            // Same filtering as the .crt pass. Files that fail to parse are skipped without any
            // message.
            foreach (string fn in Directory.EnumerateFiles(recipPath, "*.cer"))
            {
                try
                {
                    cert = new BridaVia.Certificate(fn);
                    if ((cert.getKu() & 56) == 0)
                    {
                        continue;
                    }
                    if (cert.isSelfSigned())
                    {
                        continue;
                    }
                    allCerts.Add(new DnCertificateContainer(cert.getSubjectName("CN"), cert, "", false));
                    lstRecepients.Items.Add(allCerts[allCerts.Count - 1]);
                }
                catch (Exception ex)
                {

                }
            }
        }

        /// <summary>
        /// Records this page as the current one before showing the shared info page, so that page
        /// knows which page it was opened from.
        /// </summary>
        private void InfoClick(object sender, RoutedEventArgs e)
        {
            ((MainWindow)Application.Current.MainWindow).currentpage = this;
            InfoPage info = ((MainWindow)Application.Current.MainWindow).infopage;
            ((MainWindow)Application.Current.MainWindow).frame.Content = info;
        }

        /// <summary>
        /// This handler and the similar ones below replace the frame content with a page instance
        /// held by the main window. The same page object is reused each time.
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
        }

        private void Button_ClickDecrypt(object sender, RoutedEventArgs e)
        {
            ((MainWindow)Application.Current.MainWindow).frame.Content = ((MainWindow)Application.Current.MainWindow).decryptpage;
        }

        private void Button_ClickSettings(object sender, RoutedEventArgs e)
        {
            ((MainWindow)Application.Current.MainWindow).frame.Content = ((MainWindow)Application.Current.MainWindow).settingpage;
        }

        /// <summary>
        /// The encryption flow runs in this order: validate the inputs, resolve the recipients,
        /// pick an output folder, and then for each file build an envelope and write the output. An
        /// error at any step shows a message and returns. Files already written in that batch stay
        /// on disk.
        /// </summary>
        private void btnEncDoc_Click(object sender, RoutedEventArgs e)
        {
            // Recipients are rebuilt from the current selection on every click, so earlier runs
            // leave no stale entries.
            recepients.Clear();
            if (fileNames.Count == 0)
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(() => { new MessagePage { ErrorText = { Text = "Не вказано файли для зашифровування" } }.ShowDialog(); }));
                tbFileToEncPath.Focus();
                return;
            }
            // Each selected item is matched to the first list position that holds an equal item
            // and has not been used yet. For example, two equal selected entries at positions 2
            // and 5 resolve to 2 and then 5, not to 2 twice.
            List<int> usedRecipIdx = new List<int>();
            foreach (object currRecip in lstRecepients.SelectedItems)
            {
                int recipIdx = -1;
                for (int j = 0; j < lstRecepients.Items.Count; j++)
                {
                    if (lstRecepients.Items[j].Equals(currRecip) && !usedRecipIdx.Contains(j))
                    {
                        recipIdx = j;
                        break;
                    }
                }
                usedRecipIdx.Add(recipIdx);
                // The list box position is used as the index into allCerts. This depends on both
                // lists keeping the same order.
                recepients.Add(allCerts.ToList()[recipIdx]);
            }
            if (recepients.Count == 0)
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(() => { new MessagePage { ErrorText = { Text = "Не вказано жодного сертифіката отримувача шифрованного документу" } }.ShowDialog(); }));
                return;
            }
            foreach (string fileName in fileNames)
            {
                // An empty file aborts the whole run and clears every chosen file, not just the
                // empty one.
                var fi = new FileInfo(fileName);
                if (fi.Length == 0)
                {
                    Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(() => { new MessagePage { ErrorText = { Text = "Вибрано порожній файл для зашифровування: \n" + Path.GetFileName(fileName) } }.ShowDialog(); }));
                    tbFileToEncPath.Text = "";
                    fileNames.Clear();
                    return;
                }
                // 209715200 is 200 × 1024 × 1024 bytes. The limit applies only when the data is
                // placed inside the envelope, because that path reads the whole file into memory;
                // the detached path streams it.
                if (fi.Length > 209715200) // більше 200 mb
                {
                    if ((bool)cbAttachedEnc.IsChecked)
                    {
                        Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(() => { new MessagePage { ErrorText = { Text = "Неможливо вкласти в конверт файл, розмір якого більше 200 МБ: \n" + Path.GetFileName(fileName) } }.ShowDialog(); }));
                        return;
                    }
                }
            }

            // An empty destDir means the user cancelled the folder dialog, which ends the run
            // quietly.
            string destDir = "";
            
            // Uses the folder picker from the Windows API Code Pack when the platform supports it,
            // and falls back to the Windows Forms folder browser otherwise. Both start in the
            // folder of the first chosen file.
            if (Microsoft.WindowsAPICodePack.Dialogs.CommonFileDialog.IsPlatformSupported)
            {
                var fldrDialog = new Microsoft.WindowsAPICodePack.Dialogs.CommonOpenFileDialog()
                {
                    EnsureReadOnly = true,
                    IsFolderPicker = true,
                    AllowNonFileSystemItems = false,
                    Multiselect = false,
                    InitialDirectory = Path.GetDirectoryName(fileNames[0]),
                    Title = "Вибрати папку для збереження зашифрованого конверту"
                };
                if (fldrDialog.ShowDialog() == Microsoft.WindowsAPICodePack.Dialogs.CommonFileDialogResult.Ok)
                {
                    destDir = fldrDialog.FileName;
                }
            }
            else
            {
                System.Windows.Forms.FolderBrowserDialog fd = new System.Windows.Forms.FolderBrowserDialog();
                fd.SelectedPath = Path.GetDirectoryName(fileNames[0]);
                fd.Description = "Вибрати папку для збереження зашифрованого конверту";
                if (fd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    destDir = fd.SelectedPath;
                }
            }


            if (destDir == "")
            {
                return;
            }

            List<string> destFNames = new List<string>();
            try
            {
                foreach (string fname in fileNames)
                {
                    // A new envelope is built for each file. The argument is the attach flag,
                    // which decides whether the file content goes into the envelope.
                    BridaVia.CmsEnveloped envData = new BridaVia.CmsEnveloped((bool)cbAttachedEnc.IsChecked);

                    foreach (DnCertificateContainer rec in recepients)
                    {
                        // The key-usage mask is checked again here. Only the configured algorithm
                        // OID prefix is tested for the first time at this point, so a recipient
                        // can be rejected after earlier files have already been written.
                        if ((rec.Cer.getKu() & 56) == 0)
                        {
                            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(() => { new MessagePage { ErrorText = { Text = string.Format("Сертифікат {0} не призначений для шифрування", rec.Dn) } }.ShowDialog(); }));
                            return;
                        }
                        if (!rec.Cer.getPublicKeyAlgOid().StartsWith(((MainWindow)Application.Current.MainWindow).stGlobal.Config.AlgOidPrefix))
                        {
                            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(() => { new MessagePage { ErrorText = { Text = string.Format("Сертифікат {0} не відповідає алгоритму шифрування, допустимому в QualeTro", rec.Dn) } }.ShowDialog(); }));
                            return;
                        }
                        // Every recipient is added with the same key encryption algorithm. Each
                        // one added can recover the content key.
                        envData.addRecipient(rec.Cer.getEncoded(), BridaVia.Algorithms.KeyEncryptionAlg.ECDHE256GOST3411);
                    }

                    if ((bool)cbAttachedEnc.IsChecked)
                    {
                        // Attached mode feeds the file into the envelope in buffers of buffLength
                        // bytes. A 40 MB file, for example, takes three update calls: 16 MB, 16 MB
                        // and 8 MB.
                        byte[] tmpBuff12 = new byte[buffLength];
                        using (FileStream fsInput = File.OpenRead(fname))
                        {
                            long alreadyRead = 0, overallVol = new FileInfo(fname).Length;
                            while (alreadyRead < overallVol)
                            {
                                int read = fsInput.Read(tmpBuff12, 0, buffLength);
                                alreadyRead += read;
                                envData.update(tmpBuff12, 0, read);
                            }
                        }

                        // Starts empty so that the later Length == 0 test can tell whether an
                        // encoding has already been produced.
                        byte[] encr = new byte[0];
                        // The content algorithm is chosen from the configured OID prefix. The
                        // 1.2.804 branch uses the 1.2.804.2.1.1.1.1.1.1.3 algorithm with the full
                        // parameter set. The 1.2.840 branch uses the 2.16.840.1.101.3.4.1.42
                        // algorithm with no parameters.
                        if (((MainWindow)Application.Current.MainWindow).stGlobal.Config.AlgOidPrefix.StartsWith("1.2.804"))
                        {
                            envData.setContentEncryptionAlg("1.2.804.2.1.1.1.1.1.1.3", KeyManager.fullGostEncryptionParams);
                            encr = envData.getEncoded(new BridaVia.Algorithms.InternationalAlgFactory());
                        }
                        if (((MainWindow)Application.Current.MainWindow).stGlobal.Config.AlgOidPrefix.StartsWith("1.2.840"))
                        {
                            envData.setContentEncryptionAlg("2.16.840.1.101.3.4.1.42", null);
                            encr = envData.getEncoded(new BridaVia.Algorithms.InternationalAlgFactory());
                        }
                        else
                        {
                            // If any recipient's public key OID does not start with 1.2.804, the
                            // 2.16.840.1.101.3.4.1.42 algorithm is used for everyone. For example,
                            // two recipients with keys 1.2.804.x and 1.2.840.y get that algorithm.
                            // Otherwise, when nothing has been encoded yet, the 1.2.804 algorithm
                            // is used.
                            foreach (DnCertificateContainer rec in recepients)
                            {
                                if (!rec.Cer.getPublicKeyAlgOid().StartsWith("1.2.804"))
                                {
                                    envData.setContentEncryptionAlg("2.16.840.1.101.3.4.1.42", null);
                                    encr = envData.getEncoded(new BridaVia.Algorithms.InternationalAlgFactory());
                                    break;
                                }
                            }
                            if (encr.Length == 0)
                            {
                                envData.setContentEncryptionAlg("1.2.804.2.1.1.1.1.1.1.3", KeyManager.fullGostEncryptionParams);
                                encr = envData.getEncoded(new BridaVia.Algorithms.InternationalAlgFactory());
                            }
                        }

                        // The output name is the source file name plus .p7e, placed in the chosen
                        // folder. For example, report.pdf becomes report.pdf.p7e.
                        string destFname = Path.Combine(destDir, Path.GetFileName(fname)) + ".p7e";
                        try
                        {
                            // While the target exists, the user is asked to confirm. Confirming
                            // overwrites the file. Declining opens a folder browser to pick a new
                            // folder, and cancelling that browser ends the run. The new folder is
                            // kept for the files that follow.
                            while (File.Exists(destFname))
                            {
                                if (new ConfirmPage() { IQuestion = { Text = "Такий шифрований файл вже існує і буде перезаписаний." }, IMessage = { Text = "" } }.ShowDialog() == false)
                                {
                                    var fdNew = new System.Windows.Forms.FolderBrowserDialog();
                                    fdNew.SelectedPath = Path.GetDirectoryName(fileNames[0]);
                                    fdNew.Description = "Вибрати папку для збереження зашифрованого конверту";
                                    if (fdNew.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                                    {
                                        return;
                                    }
                                    destDir = fdNew.SelectedPath;
                                    destFname = Path.Combine(destDir, Path.GetFileName(fname)) + ".p7e";
                                }
                                else
                                {
                                    break;
                                }
                            }
                            // The whole encoded envelope is written in one call, so a write
                            // failure lands in the catch below and stops the batch.
                            File.WriteAllBytes(destFname, encr);
                        }
                        catch (Exception exStatic)
                        {
                            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(() => { new MessagePage { ErrorText = { Text = "Помилка при збереженні файлу. Впевніться, що Вам надані відповідні права." } }.ShowDialog(); }));
                            return;
                        }
                        // Only the bare file name is kept, because these names are used only in
                        // the success message.
                        destFNames.Add(Path.GetFileName(destFname));
                    }
                    else
                    {
                        
                        // Detached mode writes two files: the .p7e holds the envelope without the
                        // content, and the .enc file next to it holds the encrypted content
                        // stream.
                        string destFnameEnc = Path.Combine(destDir, Path.GetFileName(fname)) + ".enc";
                        byte[] envCoded = new byte[0];
                        // Uses the same algorithm selection as attached mode. The envelope is
                        // encoded before any content is encrypted, so the .p7e file exists before
                        // the .enc stream is written.
                        if (((MainWindow)Application.Current.MainWindow).stGlobal.Config.AlgOidPrefix.StartsWith("1.2.804"))
                        {
                            envData.setContentEncryptionAlg("1.2.804.2.1.1.1.1.1.1.3", KeyManager.fullGostEncryptionParams);
                            envCoded = envData.getEncoded(new BridaVia.Algorithms.InternationalAlgFactory());
                        }
                        if (((MainWindow)Application.Current.MainWindow).stGlobal.Config.AlgOidPrefix.StartsWith("1.2.840"))
                        {
                            envData.setContentEncryptionAlg("2.16.840.1.101.3.4.1.42", null);
                            envCoded = envData.getEncoded(new BridaVia.Algorithms.InternationalAlgFactory());
                        }
                        else
                        {
                            foreach (DnCertificateContainer rec in recepients)
                            {
                                if (!rec.Cer.getPublicKeyAlgOid().StartsWith("1.2.804"))
                                {
                                    envData.setContentEncryptionAlg("2.16.840.1.101.3.4.1.42", null);
                                    envCoded = envData.getEncoded(new BridaVia.Algorithms.InternationalAlgFactory());
                                    break;
                                }
                            }
                            if (envCoded.Length == 0)
                            {
                                envData.setContentEncryptionAlg("1.2.804.2.1.1.1.1.1.1.3", KeyManager.fullGostEncryptionParams);
                                envCoded = envData.getEncoded(new BridaVia.Algorithms.InternationalAlgFactory());
                            }
                        }

                        string destFname = Path.Combine(destDir, Path.GetFileName(fname)) + ".p7e";
                        try
                        {
                            // Same overwrite-or-choose-again loop as attached mode. Only the .p7e
                            // name is checked for an existing file; the .enc file is created
                            // without any check.
                            while (File.Exists(destFname))
                            {
                                if (new ConfirmPage() { IQuestion = { Text = "Такий шифрований файл вже існує і буде перезаписаний." }, IMessage = { Text = "" } }.ShowDialog() == false)
                                {
                                    var fdNew = new System.Windows.Forms.FolderBrowserDialog();
                                    fdNew.SelectedPath = Path.GetDirectoryName(fileNames[0]);
                                    fdNew.Description = "Вибрати папку для збереження зашифрованого конверту";
                                    if (fdNew.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                                    {
                                        return;
                                    }
                                    destDir = fdNew.SelectedPath;
                                    destFname = Path.Combine(destDir, Path.GetFileName(fname)) + ".p7e";
                                }
                                else
                                {
                                    break;
                                }
                            }
                            // The .enc path is rebuilt here so it follows any folder change made
                            // in the loop above, keeping it in the same folder as the .p7e file.
                            destFnameEnc = Path.Combine(destDir, Path.GetFileName(fname)) + ".enc";
                            File.WriteAllBytes(destFname, envCoded);
                        }
                        catch (Exception exStatic)
                        {
                            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(() => { new MessagePage { ErrorText = { Text = "Помилка при збереженні файлу. Впевніться, що Вам надані відповідні права." } }.ShowDialog(); }));
                            return;
                        }

                        // The content encryptor is taken from the same envelope after its content
                        // algorithm has been set and the envelope encoded.
                        BridaVia.Algorithms.ContentEncryptionAlg contentEncryptionAlg = envData.newContentEncryptor();

                        byte[] tmpBuff = new byte[buffLength + 64];   // room for the padded last block (Kalyna's up to 64 bytes) after a full page
                        using (FileStream fsInput = File.OpenRead(fname))
                        {
                            using (FileStream fsOutput = File.Create(destFnameEnc))
                            {
                                long alreadyRead = 0, overallVol = new FileInfo(fname).Length;
                                // ostatok holds the bytes of the latest read that did not fill a
                                // 16-byte block. It is passed, together with read, to the final
                                // call after the loop ends.
                                int ostatok = 0;
                                int read = 0;
                                while (alreadyRead < overallVol)
                                {
                                    // Each pass encrypts only whole 16-byte blocks in place. The
                                    // bytes written come from tmpBuff itself. For example, a file
                                    // of 16 MB plus 5 bytes gives a first pass of 16777216 bytes
                                    // with no remainder, then a pass that reads 5 bytes, sets
                                    // ostatok to 5 and encrypts 0 bytes.
                                    read = fsInput.Read(tmpBuff, 0, buffLength);
                                    alreadyRead += read;
                                    ostatok = read % 16;
                                    read -= ostatok;
                                    int encrLen;
                                    contentEncryptionAlg.encrypt(tmpBuff, 0, read, out encrLen);
                                    fsOutput.Write(tmpBuff, 0, encrLen);
                                }
                                
                                // The final call starts at offset read, where the leftover bytes
                                // sit after the block-aligned part, pads and encrypts them, and
                                // writes the result from the same offset. In the example above it
                                // handles the 5 trailing bytes at offset 0.
                                contentEncryptionAlg.encryptFinal(tmpBuff, read, ostatok, out int encrLenFinal);
                                fsOutput.Write(tmpBuff, read, encrLenFinal);

                            }
                        }
                        // The .p7e name is recorded for the summary message. The .enc name is
                        // built from the source name again when the message is shown.
                        destFNames.Add(Path.GetFileName(destFname));
                    }
                }

                // With exactly one output, the success message names the file and the handler
                // returns before the general summary below is built.
                if (destFNames.Count == 1)
                {
                    StringBuilder sb1 = new StringBuilder();

                    sb1.Append(string.Format("Документ зашифровано та збережено:\r\n{0}.", destFNames[0]));
                    if (!(bool)cbAttachedEnc.IsChecked)
                    {
                        // Uses the source name of the first file plus .enc, which matches the .enc
                        // written for that single file.
                        sb1.Append(string.Format("\r\nШифровані дані містяться у відповідному файлі: {0}.enc.", Path.GetFileName(fileNames[0])));
                    }
                    Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(() => { new MessagePage { imError = { Visibility = System.Windows.Visibility.Collapsed }, imOk = { Visibility = System.Windows.Visibility.Visible }, Title = "Успіх", ErrorText = { Text = sb1.ToString() } }.ShowDialog(); }));
                    return;
                }
            }
            catch (BridaVia.DsAlgorithmException dsalexc)
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(() => { MessagePage messenger = new MessagePage(); messenger.ErrorText.Text = string.Format("Сертифікат не відповідає алгоритму шифрування"); messenger.ShowDialog(); }));
                return;
            }
            catch (Exception ioExc) when (ioExc is IOException || ioExc is UnauthorizedAccessException)
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(() => { new MessagePage { ErrorText = { Text = "Помилка доступу до файлу під час зашифровування." } }.ShowDialog(); }));
                return;
            }

            // A general summary for several files, naming only the extensions that were produced.
            StringBuilder sb2 = new StringBuilder();
            if ((bool)cbAttachedEnc.IsChecked)
            {
                sb2.Append("Документи зашифровано та збережено у відповідних файлах *.p7e.");
            }
            else
            {
                sb2.Append("\r\nЗашифровані документи та шифровані дані збережені у відповідних файлах *.p7e, *.enc.");
            }
            destFNames.Clear();
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(() => { new MessagePage { imError = { Visibility = System.Windows.Visibility.Collapsed }, imOk = { Visibility = System.Windows.Visibility.Visible }, Title = "Успіх", ErrorText = { Text = sb2.ToString() } }.ShowDialog(); }));
        }

        /// <summary>
        /// Adds the chosen files to fileNames. A path already in the list is skipped, and one
        /// notice is shown if any were skipped.
        /// </summary>
        private void btnFileToEncPath_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog
            {
                Multiselect = true,
                Title = "Зашифрувати документ"
            };
            if (ofd.ShowDialog() == true)
            {
                bool filesRepeated = false;
                foreach (var rec in ofd.FileNames)
                {
                    if (fileNames.Count != 0)
                    {
                        if (fileNames.Contains(rec))
                        {
                            filesRepeated = true;
                            continue;
                        }
                    }
                    fileNames.Add(rec);
                }

                if (filesRepeated)
                {
                    Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(() => { new MessagePage { ErrorText = { Text = "Одні й ті самі файли не дублюються" } }.ShowDialog(); }));
                }

                // With one file the box shows that file's path. The selection held only one path,
                // because any duplicate was skipped. With more files it shows only the count.
                if (fileNames.Count == 1)
                {
                    tbFileToEncPath.Text = ofd.FileName;
                }
                else
                {
                    tbFileToEncPath.Text = string.Format("Вибрано файлів: {0}", fileNames.Count);
                }
            }
        }

        /// <summary>
        /// Filled only inside btnEncDoc_Click from the current selection.
        /// </summary>
        List<DnCertificateContainer> recepients;
        /// <summary>
        /// Full paths. Duplicates are prevented by btnFileToEncPath_Click and the list is cleared
        /// by btnClearPath_Click.
        /// </summary>
        List<string> fileNames;
        
        /// <summary>
        /// Keeps the counter by adding added items and subtracting removed ones. For example, a
        /// label of 3 with one added and two removed becomes 2.
        /// </summary>
        private void lstRecepients_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            isUser = false;
            lCount.Content = (Convert.ToInt32(lCount.Content) + e.AddedItems.Count - e.RemovedItems.Count).ToString();
            if (e.RemovedItems.Count > 0)
            {
                // isUser is set before the select-all box is unchecked. The Unchecked handler then
                // runs and sees the flag, so unticking one item does not clear the whole
                // selection.
                isUser = true;
                chSelectAll.IsChecked = false;
            }
            // When every item is selected by hand, the select-all box is checked as well. An empty
            // list never counts as all selected.
            if (lstRecepients.Items.Count != 0 && lstRecepients.SelectedItems.Count == lstRecepients.Items.Count)
            {
                chSelectAll.IsChecked = true;
            }

        }


        /// <summary>
        /// Deletes the selected recipients from disk and from both lists, after a confirmation
        /// worded for one recipient or for several.
        /// </summary>
        private void btnDelRecip_Click(object sender, RoutedEventArgs e)
        {
            if (lstRecepients.SelectedItems.Count == 0)
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(() => { new MessagePage { ErrorText = { Text = "Не вибрано жодного сертифіката абонента." } }.ShowDialog(); }));
                return;
            }
            if (lstRecepients.SelectedItems.Count == 1)
            {
                if (new ConfirmPage() { IQuestion = { Text = "Ви впевнені, що хочете видалити сертифікат абонента" }, IMessage = { Text = ((DnCertificateContainer)lstRecepients.SelectedItems[0]).Dn + "?" } }.ShowDialog() == false)
                {
                    return;
                }
            }
            else
            {
                if (new ConfirmPage() { IQuestion = { Text = "Ви впевнені, що хочете видалити сертифікати відмічених абонентів?" }, IMessage = { Text = "" } }.ShowDialog() == false)
                {
                    return;
                }
            }


            // Goes backwards through the selection. For each item it finds the entry in allCerts,
            // deletes every .crt and .cer file in the recipient folder holding an equal
            // certificate, and removes that entry from allCerts.
            for (int i = lstRecepients.SelectedItems.Count - 1; i >= 0; i--)
            {
                object currentCert = lstRecepients.SelectedItems[i];
                int certInCollIndex = allCerts.IndexOf((DnCertificateContainer)currentCert);
                string recipPath = ((MainWindow)Application.Current.MainWindow).stGlobal.Config.RecipDirPath;
                // The folder is checked inside the loop, so a missing folder stops the run
                // partway. Earlier deletions are kept, and the list box is not updated.
                if (!Directory.Exists(recipPath))
                {
                    Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(() => { new MessagePage { ErrorText = { Text = "Помилка доступу до каталогу абонентів. Перевірте файл конфігурації." } }.ShowDialog(); }));
                    return;
                }
                BridaVia.Certificate recipCert = allCerts[certInCollIndex].Cer;
                foreach (string fn in Directory.EnumerateFiles(recipPath, "*.crt"))
                {
                    try
                    {
                        // Files that fail to parse are skipped without any message. Several files
                        // holding the same certificate are all deleted.
                        if (new BridaVia.Certificate(fn).isEqualTo(recipCert))
                        {
                            File.Delete(fn);
                        }
                    }
                    catch (Exception ex)
                    {

                    }
                }
                foreach (string fn in Directory.EnumerateFiles(recipPath, "*.cer"))
                {
                    try
                    {
                        if (new BridaVia.Certificate(fn).isEqualTo(recipCert))
                        {
                            File.Delete(fn);
                        }
                    }
                    catch (Exception ex)
                    {

                    }
                }
                allCerts.RemoveAt(certInCollIndex);
            }

            // List items are removed only after allCerts. Removing an item also drops it from
            // SelectedItems, so the backward index stays valid.
            for (int i = lstRecepients.SelectedItems.Count - 1; i >= 0; i--)
            {
                lstRecepients.Items.Remove(lstRecepients.SelectedItems[i]);
            }
            chSelectAll.IsChecked = false;

        }



        /// <summary>
        /// Copies each chosen certificate into the recipient folder and appends it to allCerts and
        /// the list box, in that order, keeping the two matched. A file that fails a check gets its
        /// own message and the rest continue.
        /// </summary>
        private void btnAddRecip_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Title = "Виберіть сертифікат отримувача";
            ofd.Filter = "Сертифікат (*.cer; *.crt)|*.cer;*.crt|Всі файли (*.*)|*.*";
            ofd.Multiselect = true;
            if (ofd.ShowDialog() == true)
            {
                foreach (string fname in ofd.FileNames)
                {
                    string fnameSave;
                    BridaVia.Certificate loadCert;
                    try
                    {
                        loadCert = new BridaVia.Certificate(fname);
                    }
                    catch (BridaVia.CertificateException bridaviaCertExc)// файл пошкоджено або цей файл не сертифікат
                    {
                        Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(() => { new MessagePage { ErrorText = { Text = "Файл сертифіката " + Path.GetFileName(fname) + " пошкоджено або не розпізнано." } }.ShowDialog(); }));
                        continue;
                    }
                    catch (IndexOutOfRangeException outOfRangeEx)//порожній файл
                    {
                        Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(() => { new MessagePage { ErrorText = { Text = "Файл сертифіката " + Path.GetFileName(fname) + " порожній." } }.ShowDialog(); }));
                        continue;
                    }
                    loadCert.getSubjectName("CN", out fnameSave);
                    try
                    {
                        // The file is parsed again here. Later checks and the stored list entry
                        // use this second object.
                        BridaVia.Certificate loadingCert = new BridaVia.Certificate(fname);
                        if ((loadingCert.getKu() & 56) == 0)
                        {
                            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(() => { new MessagePage { ErrorText = { Text = "Сертифікат " + Path.GetFileName(fname) + " не призначений для шифрування." } }.ShowDialog(); }));
                            continue;
                        }

                        if (loadingCert.isSelfSigned())
                        {
                            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(() => { new MessagePage { ErrorText = { Text = "Сертифікат " + Path.GetFileName(fname) + " самопідписаний і не може використовуватись для шифрування." } }.ShowDialog(); }));
                            continue;
                        }

                        //перевірка що в базі немає такого Абонента з таким DN та таким serial - не додавати
                        int presentIndex = allCerts.FindIndex(x => x.Dn == loadingCert.getSubjectName("CN"));
                        if (presentIndex >= 0 && allCerts[presentIndex].Cer.getSerialAsText().Equals(loadingCert.getSerialAsText()))
                        {
                            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(() => { MessagePage messPage = new MessagePage(); messPage.ErrorText.Text = "Помилка при збереженні сертифіката " + Path.GetFileName(fname) + ". Абонент " + loadingCert.getSubjectName("CN") + " вже присутній в базі."; messPage.ShowDialog(); }));
                            continue;
                        }
                        // A name clash in the recipient folder blocks the copy even when the
                        // certificate itself is new.
                        if (File.Exists(((MainWindow)Application.Current.MainWindow).stGlobal.Config.RecipDirPath + "\\" + Path.GetFileName(fname)))
                        {
                            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(() => { new MessagePage { ErrorText = { Text = "Помилка при збереженні сертифіката " + Path.GetFileName(fname) + ". Файл з таким іменем вже існує." } }.ShowDialog(); }));
                            continue;
                        }
                        // The file is copied before the list entry is added. If the copy fails,
                        // the catch below reports it and no entry is added.
                        File.Copy(fname, ((MainWindow)Application.Current.MainWindow).stGlobal.Config.RecipDirPath + "\\" + Path.GetFileName(fname));
                        allCerts.Add(new DnCertificateContainer(loadingCert.getSubjectName("CN"), loadingCert, "", false) { });
                        lstRecepients.Items.Add(allCerts[allCerts.Count - 1]);
                    }
                    catch (Exception exStatic)
                    {
                        Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(() => { new MessagePage { ErrorText = { Text = "Помилка при збереженні сертифіката " + Path.GetFileName(fname) + "." } }.ShowDialog(); }));
                    }
                }
            }

        }

        /// <summary>
        /// Clears both the shown path and the list of chosen files, so the next selection starts
        /// from none.
        /// </summary>
        private void btnClearPath_Click(object sender, RoutedEventArgs e)
        {
            tbFileToEncPath.Text = "";
            fileNames.Clear();
        }


        /// <summary>
        /// Set by the selection handler when items are removed by hand. It tells
        /// chSelectAll_Unchecked not to clear the whole selection.
        /// </summary>
        private bool isUser;

        
        /// <summary>
        /// Selecting all raises SelectionChanged, which adds the newly selected items to the
        /// counter.
        /// </summary>
        private void chSelectAll_Checked(object sender, RoutedEventArgs e)
        {
            lstRecepients.SelectAll();
        }

        /// <summary>
        /// Clears the selection only when the box is unticked directly. An untick caused by
        /// deselecting a single item keeps the rest of the selection.
        /// </summary>
        private void chSelectAll_Unchecked(object sender, RoutedEventArgs e)
        {
            if (!isUser)
            {
                lstRecepients.UnselectAll();
            }
        }

        private void BtnDelRecip_Click(object sender, RoutedEventArgs e)
        {

        }
    }
}
