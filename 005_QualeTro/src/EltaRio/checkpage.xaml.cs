/*
 * A WPF page that checks a CMS signature file and reports the result. The navigation handlers
 * replace the content of MainWindow's frame with pages that MainWindow exposes. btnSetPfx_Click
 * picks the signature file. btnValidateSign_Click rejects missing, empty or oversized files and
 * parses the signature. For detached signatures it streams the signed document into the verifier
 * in chunks; for attached ones it offers to save the embedded content. It then verifies all
 * signers, validates each certificate and time stamp, and writes one text report into tbResCheck.
 * Errors are shown in MessagePage dialogs queued through the Dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Threading;
using System.IO;
using BridaVia;
using BridaVia.Algorithms;
using BridaVia.Certificates;
using Microsoft.Win32;
using System.Windows.Threading;

namespace EltaRio
{
    /// <summary>
    /// Interaction logic for checkpage.xaml
    /// </summary>
    public partial class CheckPage : Page
    {
        /// <summary>
        /// Chunk size for streaming a detached document into verifyUpdate: 16777216 = 2^24 bytes,
        /// so a single buffer of this size is allocated per check.
        /// </summary>
        public readonly int buffLength = 16777216;
        public CheckPage()
        {
            InitializeComponent();
        }

        
        /// <summary>
        /// Records this page in MainWindow.currentpage before showing the info page, so the current
        /// page is stored before the frame content changes.
        /// </summary>
        private void InfoClick(object sender, RoutedEventArgs e)
        {
            ((MainWindow)Application.Current.MainWindow).currentpage = this;
            InfoPage f = ((MainWindow)Application.Current.MainWindow).infopage;
            ((MainWindow)Application.Current.MainWindow).frame.Content = f;
        }

        /// <summary>
        /// This handler and the ones below it only swap the frame content for the page MainWindow
        /// exposes under the matching field name.
        /// </summary>
        private void Button_ClickGen(object sender, RoutedEventArgs e)
        {
            ((MainWindow)Application.Current.MainWindow).frame.Content = ((MainWindow)Application.Current.MainWindow).genpage;

        }

        private void Button_ClickCert(object sender, RoutedEventArgs e)
        {

            ((MainWindow)Application.Current.MainWindow).frame.Content = ((MainWindow)Application.Current.MainWindow).certpage;

        }
        private void Button_ClickReq(object sender, RoutedEventArgs e)
        {
            ((MainWindow)Application.Current.MainWindow).frame.Content = ((MainWindow)Application.Current.MainWindow).reqpage;

        }

        private void Button_ClickSign(object sender, RoutedEventArgs e)
        {

            ((MainWindow)Application.Current.MainWindow).frame.Content = ((MainWindow)Application.Current.MainWindow).signpage;
        }

        private void Button_ClickCheck(object sender, RoutedEventArgs e)
        {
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

            ((MainWindow)Application.Current.MainWindow).frame.Content = ((MainWindow)Application.Current.MainWindow).settingpage;
        }

        /// <summary>
        /// The filter offers .p7b and .p7s files first, with all files as a fallback. Confirming
        /// the dialog clears the previous report so it is not left next to a newly chosen file.
        /// </summary>
        private void btnSetPfx_Click(object sender, RoutedEventArgs e)
        {
            var filePath = new OpenFileDialog();
            filePath.Title = "Виберіть файл підпису";
            filePath.Filter = "Файл підпису (*.p7b; *.p7s)|*.p7b;*.p7s|Всі файли (*.*)|*.*";
            if (filePath.ShowDialog() == true)
            {
                tbFileWithSignPath.Text = filePath.FileName;
                tbResCheck.Clear();
            }
        }

        /// <summary>
        /// Runs the whole check on the UI thread. Each failure path queues a dialog and returns, so
        /// later steps run only when all earlier ones succeed.
        /// </summary>
        private void btnValidateSign_Click(object sender, RoutedEventArgs e)
        {
            // BeginInvoke queues the dialog to open after this handler returns, so the focus and
            // return below run first. The path is kept here, unlike the later error paths, which
            // clear it.
            if (!File.Exists(tbFileWithSignPath.Text))
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (ThreadStart)delegate()
                {
                    var message = new MessagePage();
                    message.ErrorText.Text = "Вкажіть коректний шлях до файлу підпису";
                    message.ShowDialog();
                });
                tbFileWithSignPath.Focus();
                return;
            }

            var inFileInfo = new System.IO.FileInfo(tbFileWithSignPath.Text);

            // проверка файла на пустоту
            if (inFileInfo.Length == 0)
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (ThreadStart)delegate()
                {
                    MessagePage message = new MessagePage();
                    message.ErrorText.Text = "Файл підпису пустий";
                    message.ShowDialog();
                });

                // Clearing the path forces the user to choose a file again before retrying.
                tbFileWithSignPath.Text = "";
                return;
            }

            // 2^30 bytes is 1 GiB, and the check is strict: 1073741824 bytes passes, 1073741825 is
            // rejected. The limit matters because the next step reads the whole file into memory.
            if (inFileInfo.Length > Math.Pow(2, 30))
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (ThreadStart)delegate()
                {
                    var message = new MessagePage();
                    message.ErrorText.Text = "Файл підпису більше 1Гб";
                    message.ShowDialog();
                });

                tbFileWithSignPath.Text = "";
                return;
            }

            byte[] buffSign = File.ReadAllBytes(tbFileWithSignPath.Text);
            CmsAdvanced cms;
            try
            {
                // Both catch blocks show the same message and clear the path. The
                // DsDataCorruptedException block comes first only because the general Exception
                // block would otherwise catch it.
                cms = new CmsAdvanced(buffSign, new InternationalAlgFactory());
            }
            catch (DsDataCorruptedException)
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (ThreadStart)delegate()
                {
                    MessagePage message = new MessagePage();
                    message.ErrorText.Text = "Файл підпису пошкоджено або не розпізнано";
                    message.ShowDialog();
                });

                tbFileWithSignPath.Text = "";
                return;
            }

            catch (Exception)
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (ThreadStart)delegate()
                {
                    MessagePage message = new MessagePage();
                    message.ErrorText.Text = "Файл підпису пошкоджено або не розпізнано";
                    message.ShowDialog();
                });
                tbFileWithSignPath.Text = "";
                return;
            }
            // This header is replaced by the full report, which is assigned as a whole near the
            // end. It stays visible only if a later step returns early or throws.
            tbResCheck.Text = "Файл підпису: " + System.IO.Path.GetFileName(tbFileWithSignPath.Text) + "\r\n";

            try
            {
                // Starts verification before any verifyUpdate or verifyAll call. An algorithm
                // error is shown with the library's own message, and the check stops.
                cms.verifyBegin(null);
            }

            catch (DsAlgorithmException ex)
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (ThreadStart)delegate()
                {
                    MessagePage message = new MessagePage();
                    message.ErrorText.Text = ex.Message;
                    message.ShowDialog();
                });
                return;
            }

            // With no embedded content, the signed document must be supplied separately.
            // Cancelling that dialog ends the check with only the header shown.
            if (!cms.isContentAttached())
            {
                var inFile = new OpenFileDialog();
                inFile.Title = "Виберіть документ, для якого сформовано підпис";
                if (inFile.ShowDialog() != true)
                {
                    return;
                }

                // The loop runs until the byte count reaches the length measured before reading. A
                // full read passes the shared buffer directly. Any shorter read is copied into an
                // exact-size array, because verifyUpdate is given the array alone, with no length.
                // For example, a 40 MiB file is fed as 16 MiB, 16 MiB, then 8 MiB copied.
                var buff = new byte[this.buffLength];
                using (var fsDataFile = File.OpenRead(inFile.FileName))
                {
                    long nOffset = 0;
                    var full = new System.IO.FileInfo(inFile.FileName).Length;
                    while (nOffset < full)
                    {
                        var count = fsDataFile.Read(buff, 0, this.buffLength);
                        nOffset += count;
                        if (count == this.buffLength)
                        {
                            cms.verifyUpdate(buff);
                        }
                        else
                        {
                            var buffLast = new byte[count];
                            System.Array.Copy(buff, 0, buffLast, 0, count);
                            cms.verifyUpdate(buffLast);
                        }
                    }
                }
            }
            else
            {
                // если используется внутренная подпись организуем сохранение данных
                var sfDialog = new SaveFileDialog();
                sfDialog.Title = "Зберегти дані, що були підписані у документ";
                // Strips every trailing ".p7s" to suggest a name for the saved content.
                // "doc.pdf.p7s" becomes "doc.pdf" and "a.p7s.p7s" becomes "a". The match is
                // case-sensitive, so ".P7S" is kept.
                var fName = System.IO.Path.GetFileName(tbFileWithSignPath.Text);
                while (fName.EndsWith(".p7s"))
                {
                    fName = fName.Remove(fName.Length - 4);
                }
                sfDialog.FileName = fName;
                sfDialog.Filter = "Всі файли (*.*)|*.*";
                // Cancelling the save does not stop the check; verification continues. A failed
                // write shows a permissions hint and ends the check.
                if (sfDialog.ShowDialog() == true)
                {
                    try
                    {
                        File.WriteAllBytes(sfDialog.FileName, cms.getContent());
                    }
                    catch (Exception)
                    {
                        this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (ThreadStart)delegate()
                        {
                            MessagePage message = new MessagePage();
                            message.ErrorText.Text = "Помилка при збереженні файлу. Впевніться, що Вам надані відповідні права.";
                            message.ShowDialog();
                        });
                        return;
                    }
                }
            }

            try
            {
                string ss = "";
                // A true result writes the "valid" header, and then each signer's certificate is
                // checked. A false result only lists the per-signer verification status.
                if (cms.verifyAll())
                {
                    // подпись верна
                    ss += "Підпис дійсний\r\n\r\n";
                    var signCount = cms.getSignerCount();
                    ss += String.Format("Всього підписів під документом: {0}\r\n\r\n", signCount);

                    // начинаем проверку сертификатов
                    CertificateDirHttpCache hash_cache = new CertificateDirHttpCache(MainWindow.TrustedDir,
                                                                               MainWindow.IntermediateDir, null, 0, null, null);
                    // One directory-backed cache built from MainWindow.TrustedDir and
                    // IntermediateDir serves both certificate path validation and time-stamp
                    // validation below.
                    CertificatePathValidator validator = new CertificatePathValidator(new InternationalAlgFactory(),
                                                                                      hash_cache, true);
                    CertificateValidationPolicy policy = new UkraineStdPolicy();
                    for (int i = 0; i < signCount; i++)
                    {
                        // перевіряємо ті особи, що поставили підписи

                        var signer = cms.getSigner(i);
                        var cert = signer.getCertificate();

                        string ou = "";
                        // The subject CN is written into the report as the signer's name.
                        cert.getSubjectName("CN", out ou);
                        ss += String.Format("Підписувач {0}: {1}\r\n", i + 1, ou);

                        // перевіряємо сертифікат з підпису
                        int res;
                        // DateTime.MinValue is passed as the validation time, and the outcome
                        // comes back as an integer code in res. For -8, which
                        // GetCertErrorDescription reports as an unknown issuer, the certificate is
                        // passed to MainWindow.UpdateIntermediateStore. If that returns true,
                        // validation is repeated once.
                        validator.validate(cert, DateTime.MinValue, policy, out res);
                        if (res == -8 &&
                            MainWindow.UpdateIntermediateStore(cert))
                        {
                            validator.validate(cert, DateTime.MinValue, policy, out res);
                        }

                        try
                        {
                            // Codes 0, -6, -7 and -18 leave the report as valid. Any other code
                            // changes every " дійсний" written so far into " недійсний", including
                            // the top header. Once one signer fails, the header stays invalid even
                            // if later signers pass.
                            if (res != -18
                                && res != -6
                                && res != -7 && res != 0)
                            {
                                ss = ss.Replace(" дійсний", " недійсний");
                            }
                        }
                        catch (Exception) { }

                        ss += String.Format("Валідність сертифіката: {0}\r\n", GetCertErrorDescription(res));

                        // This is the OID of the CMS signature time-stamp token attribute. Without
                        // it, the report notes that no time stamp is present.
                        if (signer.isUnsignedAttributePresent("1.2.840.113549.1.9.16.2.14"))
                        {
                            // проверка штампа времени
                            DateTime time;
                            // Reuses res for the time-stamp result, with the same cache and policy
                            // as the certificate check. The stamped time is converted to local
                            // time for display.
                            cms.validateTimeStamp(i, hash_cache, policy, out time, out res);
                            ss += String.Format("Валідність позначки часу: {0}\r\n", GetCertErrorDescription(res));
                            ss += String.Format("Зазначений час: {0}\r\n\r\n", time.ToLocalTime().ToString());
                        }
                        else
                        {
                            ss += "Позначка часу відсутня\r\n\r\n";
                        }
                    }
                }
                else
                {
                    // Zero signers means the data are reported as not signed and the loop below
                    // does nothing.
                    if (cms.getSignerCount() < 1)
                    {
                        ss += "Дані не підписані\r\n";
                    }
                    // подпись не верна
                    for (int i = 0; i < cms.getSignerCount(); i++)
                    {
                        var certificate = cms.getSigner(i).getCertificate();
                        string subject = "";
                        // A signer without a certificate is labelled by its 1-based index instead
                        // of a CN.
                        if (certificate != null)
                        {
                            certificate.getSubjectName("CN", out subject);
                            ss += String.Format("Підписувач {0}: {1}\r\n", i + 1, subject);
                        }
                        if (certificate == null)
                        {
                            ss += String.Format("Підписувач: #{0}\r\n\r\n", i + 1);
                        }
                        // Status codes 0 to 6 map to fixed texts. Any other code is printed as a
                        // number after "VFS_".
                        int status = cms.getSigner(i).getVerificationStatus();
                        switch (status)
                        {
                            case 0:
                                ss += "ок\r\n\r\n";
                                break;
                            case 1:
                                ss += "Перевірка не завершена\r\n\r\n";
                                break;
                            case 2:
                                ss += "Сертифікат не знайдено\r\n\r\n";
                                break;
                            case 3:
                                ss += "Сертифікат не призначений для підпису документів\r\n\r\n";
                                break;
                            case 4:
                                ss += "Алгоритм підпису не підтримується\r\n\r\n";
                                break;
                            case 5:
                                ss += "Підпис недійсний\r\n\r\n";
                                break;
                            case 6:
                                ss += "Неправильний формат конверта\r\n\r\n";
                                break;
                            default:
                                ss += String.Format("Помилка перевірки підпису VFS_ {0}  \r\n\r\n",
                                    status);
                                break;
                        }
                    }
                }
                // Replaces the header set earlier with the complete report.
                tbResCheck.Text = ss;
            }

            catch (DsInvalidOperationException ex)
            {
                // Only DsInvalidOperationException raised inside the verification block is caught
                // here. It is shown with an "Error: " prefix, and the previous report text stays
                // in place.
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (ThreadStart)delegate()
                {
                    MessagePage message = new MessagePage();
                    message.ErrorText.Text = "Error: " + ex.Message;
                    message.ShowDialog();
                });
            }
        }

        /// <summary>
        /// Maps a certificate or time-stamp validation code to display text. -8 and -10 give the
        /// same text. Codes with no case, such as -5, -11 or any positive value, fall to the
        /// default and show their number.
        /// </summary>
        private static string GetCertErrorDescription(int err)
        {
            switch (err)
            {
                case 0:
                    return "OK";
                case -1:
                    return "Заблокований / відкликаний";
                case -2:
                    return "Закінчився строк дії";
                case -3:
                    return "СВС недійсний";
                case -4:
                    return "Пошкоджений";
                case -6:
                    return "Недопустимі політики";
                case -7:
                    return "Додопустимі політики СВС";
                case -8:
                    return "Невідомий видавець";
                case -9:
                    return "Невідомий СВС";
                case -10:
                    return "Невідомий видавець";
                case -12:
                    return "Недопустиме призначення";
                case -13:
                    return "Помилка при роботі зі сховищем";
                case -14:
                    return "Помилка доступу до OCSP";
                case -15:
                    return "Пошкоджений сертифікат OCSP";
                case -16:
                    return "Пошкоджений OCSP";
                case -17:
                    return "Невідповідність часу з OCSP";
                case -18:
                    return "Алгоритм не підтримується";
                default:
                    return "Невідома помилка " + err;
            }
        }
    }
}
