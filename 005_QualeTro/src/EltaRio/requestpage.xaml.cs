/*
 * Lists the certificates in the PFX working directory and on PKCS#11 tokens that carry a request
 * attribute, and shows each request's status from the CA server. From that list the user can
 * install the issued certificate, delete a request, view the certificate or print a request form.
 * RefreshRequest fills lwListReq.Items and avtorCerts in the same order, so every handler treats
 * lwListReq.SelectedIndex as an index into avtorCerts; that parallel order must be kept.
 * Installing takes one of two paths chosen by the request id: id 0 reads a certificate file, and
 * any other id fetches the certificate from the CA. When the attribute names a serial, the
 * certificate with that serial is then removed, and the list is rebuilt with the same request
 * reselected. The navigation buttons put page instances owned by MainWindow into its frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using CAWebApi.Client;
using BridaVia;
using Application = System.Windows.Application;
using TextBox = System.Windows.Controls.TextBox;

namespace EltaRio
{
    public partial class RequestPage
    {
        /// <summary>
        /// Row model bound to lwListReq. Every column is a preformatted string, so the list shows
        /// values exactly as RefreshRequest builds them.
        /// </summary>
        public class lwRow
        {
            public string Name { get; set; }  //ФИО
            public string Number { get; set; } // № запроса 
            public string Usage { get; set; } // Назначение ключа
            public string Date { get; set; } // Дата запроса
            public string Status { get; set; } // Статус запроса
        }
        /// <summary>
        /// Runs parallel to lwListReq.Items: row i in the list view is avtorCerts[i].
        /// RefreshRequest clears and replaces it, so a stale index must never outlive a refresh.
        /// </summary>
        private List<DnCertificateContainer> avtorCerts = new List<DnCertificateContainer>();
        public RequestPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Stores this page in MainWindow.currentpage before the frame switches to the shared
        /// InfoPage instance.
        /// </summary>
        private void InfoClick(object sender, RoutedEventArgs e)
        {
            ((MainWindow)Application.Current.MainWindow).currentpage = this;
            // The info page is the same instance on every click, so whatever it holds stays
            // between visits.
            InfoPage page = ((MainWindow)Application.Current.MainWindow).infopage;
            ((MainWindow)Application.Current.MainWindow).frame.Content = page;
        }

        /// <summary>
        /// Each navigation handler shows an instance kept on MainWindow rather than a new page, so
        /// those pages keep their state across switches.
        /// </summary>
        private void Button_ClickGen(object sender, System.Windows.RoutedEventArgs e)
        {
            ((MainWindow)Application.Current.MainWindow).frame.Content = ((MainWindow)Application.Current.MainWindow).genpage;
        }

        /// <summary>
        /// The request button leaves the frame unchanged, because this page is the request page.
        /// </summary>
        private void Button_ClickReq(object sender, System.Windows.RoutedEventArgs e)
        {
        }

        private void Button_ClickCert(object sender, System.Windows.RoutedEventArgs e)
        {
            ((MainWindow)Application.Current.MainWindow).frame.Content = ((MainWindow)Application.Current.MainWindow).certpage;
        }

        private void Button_ClickSign(object sender, System.Windows.RoutedEventArgs e)
        {
            ((MainWindow)Application.Current.MainWindow).frame.Content = ((MainWindow)Application.Current.MainWindow).signpage;
        }

        private void Button_ClickCheck(object sender, System.Windows.RoutedEventArgs e)
        {
            ((MainWindow)Application.Current.MainWindow).frame.Content = ((MainWindow)Application.Current.MainWindow).checkpage;
        }

        private void Button_ClickEncrypt(object sender, System.Windows.RoutedEventArgs e)
        {
            ((MainWindow)Application.Current.MainWindow).frame.Content = ((MainWindow)Application.Current.MainWindow).encryptpage;
        }

        private void Button_ClickDecrypt(object sender, System.Windows.RoutedEventArgs e)
        {
            ((MainWindow)Application.Current.MainWindow).frame.Content = ((MainWindow)Application.Current.MainWindow).decryptpage;
        }

        private void Button_ClickSettings(object sender, System.Windows.RoutedEventArgs e)
        {
            ((MainWindow)Application.Current.MainWindow).frame.Content = ((MainWindow)Application.Current.MainWindow).settingpage;
        }

        /// <summary>
        /// Turns the byte from getKu into the Usage column label by exact equality: 8 gives
        /// "Шифрування" (encryption), 192 gives "Підпис" (signature), and every other value gives
        /// an empty string. For example, 200 (8 + 192) leaves the column blank.
        /// </summary>
        private string getStrKu(byte ku)
        {
            if (ku == 8)
            {
                return "Шифрування";
            }
            else
                if (ku == 192)
            {
                return "Підпис";
            }
            // The fallback for any value other than 8 or 192.
            return "";
        }

        /// <summary>
        /// Rebuilds the request list from both key stores. It queries the CA for each request's
        /// status, then selects the row whose DN matches cerSel, or row 0 when cerSel is null or
        /// has no match. Install and delete call it with their certificate so the same request
        /// stays selected after the change.
        /// </summary>
        private void RefreshRequest(DnCertificateContainer cerSel)
        {
            // Clears and disables everything first, so an early return leaves an empty, disabled
            // list. Old indexes into avtorCerts can then no longer be used from the buttons.
            lwListReq.DataContext = null;
            lwListReq.Items.Clear();
            avtorCerts.Clear();
            lwListReq.IsEnabled = false;
            scViewer.IsEnabled = false;
            btnDelReq.IsEnabled = false;
            btnShowCert.IsEnabled = false;
            btnToDev.IsEnabled = false;

            // The algorithm OID prefix from the global config goes to both the PFX query and the
            // token query, so both stores are filtered the same way.
            string prefix = ((MainWindow)Application.Current.MainWindow).stGlobal.Config.AlgOidPrefix;


            List<DnCertificateContainer> avlCerts = new List<DnCertificateContainer>();
            // With no PFX directory the method stops before the tokens are scanned as well. The
            // error dialog is queued through the dispatcher and opens after this handler returns.
            if (!Directory.Exists(SettingPage.GetPfxDirPath()))
            {
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(() => new MessagePage { ErrorText = { Text = "Помилка доступу до робочого каталогу PFX. \nПеревірте налаштування." } }.ShowDialog()));
                return;
            }
            // PFX entries come first, so they are at the top of avtorCerts and of the list view.
            avlCerts.AddRange(PfxKeyManager.GetCertificateList(SettingPage.GetPfxDirPath(), 0, prefix));
            List<DnCertificateContainer> tokenCerts = new List<DnCertificateContainer>();
            // A PKCS#11 failure is not fatal: the message is shown at once and the list goes on
            // with PFX entries only.
            try
            {
                tokenCerts = TokenKeyManager.GetCertificateList(0, prefix);
            }
            catch (CryptoModuleException)
            {
                MessagePage.Show("Помилка доступу до бібліотеки PKCS#11.", (MainWindow)Application.Current.MainWindow);
            }
            avlCerts.AddRange(tokenCerts);

            // Keeps only the certificates that carry the request attribute. Its value is split on
            // ';' elsewhere: field 0 is the request id, field 1 a form type and field 2 a serial.
            avtorCerts = avlCerts.Where(certDn => certDn.Cer.getDirectoryAttribute("1.3.6.1.4.1.27990.2.6.4") != null).ToList(); 
            // With no request certificates, only tStatus is set, and the list and buttons stay
            // disabled from the reset above.
            if (avtorCerts.Count() != 0)
            {
                lwListReq.IsEnabled = true;
                scViewer.IsEnabled = true;
                // Once one request returns the status text for code 0, every later row gets that
                // same text without a server call. Example: with three requests, if the first
                // one's status equals GetRequestStatusText(0), rows two and three show that text
                // and are never queried.
                bool isWait = false;
                int idx = -1;
                int IndexSel = 0;
                foreach (DnCertificateContainer dn in avtorCerts)
                {
                    idx++;
                    // CompDN picks the row to reselect. If several certificates match, the last
                    // one wins, and with no match IndexSel stays 0.
                    if (cerSel != null && cerSel.CompDN(dn))
                    {
                        IndexSel = idx;
                    }
                    // The id is the first ';' field of the attribute. A non-numeric value makes
                    // Convert.ToInt32 throw a FormatException, which leaves this refresh partway
                    // through.
                    int id = Convert.ToInt32(dn.Cer.getDirectoryAttribute("1.3.6.1.4.1.27990.2.6.4").Split(';')[0]); //id заявки
                    String status = "";
                    if (isWait == true)
                    {
                        status = KeyManager.GetRequestStatusText(0);
                    }
                    else 
                    {
                        // A network query per row until the code-0 status text appears; after
                        // that, the isWait branch above is used.
                        status = KeyManager.GetRequestStatus(id);
                        if (status == KeyManager.GetRequestStatusText(0))
                        {
                            isWait = true;
                        }
                    }

                    // Name is the DN text before its first comma, so "CN=User, O=Org" shows as
                    // "CN=User". Date is the certificate's notBefore in local time in the short
                    // "g" format, and Usage comes from getStrKu.
                    lwRow item = new lwRow
                    {
                        Name = dn.Dn.Split(',')[0],
                        Number = id.ToString(),
                        Status = status,
                        Date = dn.Cer.getNotBefore().ToLocalTime().ToString("g"),
                        Usage = getStrKu(dn.Cer.getKu())
                      
                    };
                    
                    lwListReq.Items.Add(item);
                    // Viewing only needs a row to exist. The delete, print and install buttons are
                    // set per selection in lwListReq_SelectionChanged.
                    btnShowCert.IsEnabled = true;
                }
                // Setting SelectedIndex raises SelectionChanged, which sets the delete, print and
                // install buttons for the restored row.
                lwListReq.SelectedIndex = IndexSel; 
            }
            else
                tStatus.Text = "Запитів в очікуванні не знайдено";
        }

        /// <summary>
        /// Manual refresh with nothing to restore, so the first row ends up selected.
        /// </summary>
        private void btnCheckRequest_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            RefreshRequest(null);
        }
    

        private void btnShowCert_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // SelectedIndex is -1 when nothing is selected. It is checked before indexing
            // avtorCerts, which holds the same rows in the same order.
            int i = lwListReq.SelectedIndex;
            if (i < 0)
            {
                MessagePage.Show("Не вибрано запит", (MainWindow)Application.Current.MainWindow);
                return;
            }
            // The certificate is re-encoded and wrapped in an X509Certificate2 so the standard
            // Windows certificate dialog can show it.
            X509Certificate2UI.DisplayCertificate(new X509Certificate2(avtorCerts[i].Cer.getEncoded()));
        }

        private void lwListReq_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedIndex becomes -1 when RefreshRequest clears Items, so delete and print are
            // turned off until a row is selected again.
            if (lwListReq.SelectedIndex < 0)
            {
                btnDelReq.IsEnabled = false;
                btnPrint.IsEnabled = false;
                return;
            }
            String[] tempStr = avtorCerts[lwListReq.SelectedIndex].Cer.getDirectoryAttribute("1.3.6.1.4.1.27990.2.6.4").Split(';');
            lwRow item = (lwRow)lwListReq.SelectedItem;
            // Install is allowed only when the status text is exactly "Засвідчено" or the request
            // number is "0". A request with number "0" gets its certificate from a file chosen by
            // the user instead of from the CA.
            if (item.Status.Equals("Засвідчено") || item.Number == "0")
                btnToDev.IsEnabled = true;
            else
                btnToDev.IsEnabled = false;

            btnDelReq.IsEnabled = true;
            btnPrint.IsEnabled = true;
        }
        /// <summary>
        /// Installs the issued certificate into the container that holds the request's key. For id
        /// 0 the certificate comes from a file the user picks; for any other id it comes from the
        /// CA by request id. The container is either a PFX file or a token. Any failure shows a
        /// message and returns before the old-certificate removal and the refresh.
        /// </summary>
        private void btnToDev_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // This handler runs only when btnToDev is enabled, which SelectionChanged allows only
            // for a selected row, so the index is in range.
            DnCertificateContainer AvtorCertForRequest = avtorCerts[lwListReq.SelectedIndex];
            string[] tempParseAttr = AvtorCertForRequest.Cer.getDirectoryAttribute("1.3.6.1.4.1.27990.2.6.4").Split(';');
            Certificate newCert; //Здесь будет новый сертификат, либо из CA, либо пользовательский
            // Id 0 picks the file path below; any other value is the request id sent to the CA.
            int id = Convert.ToInt32(tempParseAttr[0]);
            if (id == 0)  //if id = 0, the issued certificate is taken from a file
            {
                //Открыть диалоговое окно выбора сертификата с устройства

                OpenFileDialog dlgOpen = new OpenFileDialog() {Title = "Виберіть виданий сертифікат", Filter = "Сертифікат (*.cer; *.crt)|*.cer;*.crt|Всі файли (*.*)|*.*", Multiselect = false};

                // If the user cancels the file dialog, the method returns with nothing changed.
                if (dlgOpen.ShowDialog() == true)
                {
                   //Пробуем прочитать сертифкат
                   
                    try
                    {
                        // CertificateException is reported as a damaged or unrecognised file, and
                        // IndexOutOfRangeException as an empty file.
                        newCert = new Certificate(dlgOpen.FileName);
                    }
                    catch (CertificateException)
                    {
                        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(() => new MessagePage { ErrorText = { Text = "Файл сертифіката " + Path.GetFileName(dlgOpen.FileName) + " пошкоджено або не розпізнано." } }.ShowDialog()));
                        return;
                    }
                    catch (IndexOutOfRangeException)
                    {
                        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(() => new MessagePage { ErrorText = { Text = "Файл сертифіката " + Path.GetFileName(dlgOpen.FileName) + " порожній." } }.ShowDialog()));
                        return;
                    }
                    //Сертификат прочитан

                    //Проверка, является ли сертификат самоподписанным, либо не соответствует данным заявки.
                    if(newCert.isSelfSigned())
                    {
                        // A self-signed certificate is refused before any key comparison.
                        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(() => new MessagePage { ErrorText = { Text = "Сертифікат " + Path.GetFileName(dlgOpen.FileName) + " самопідписаний і не може бути занесений." } }.ShowDialog()));
                        return;
                    }

                    // The chosen certificate must carry exactly the same public key bytes as the
                    // request certificate, which ties it to the request's private key.
                    if(!AvtorCertForRequest.Cer.getPublicKey().SequenceEqual(newCert.getPublicKey()))
                    {
                        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(() => new MessagePage { ErrorText = { Text = "Сертифікат " + Path.GetFileName(dlgOpen.FileName) + " не відповідає запиту і не може бути занесений." } }.ShowDialog()));
                        return;
                    }
                }
                else
                    return;
                // Есть сертификат. Далее заносим
                if (!AvtorCertForRequest.IsOnToken)
                {
                    // The PFX container is opened with the same false argument that every other
                    // PFX open in this page passes. Any exception while opening it is reported as
                    // a damaged PFX file.
                    PfxKeyManager clCer = null;

                    try
                    {
                        clCer = new PfxKeyManager(AvtorCertForRequest.Container, false); 
                    }
                    catch (Exception)
                    {
                        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(() => new MessagePage { ErrorText = { Text = "Проблеми при роботі з pfx-контейнером. Можливо файл пошкоджено." } }.ShowDialog()));
                        return;
                    }

                    try
                    {
                        // If SetCertificate returns false, the method returns without a message or
                        // a refresh.
                        if (!clCer.SetCertificate(newCert))
                            return;
                    }
                    catch (CryptoModuleException ex)
                    {
                        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(() => new MessagePage { ErrorText = { Text = CryptoModuleException.DisplayErrorMessage(ex.Message) } }.ShowDialog()));
                        return;
                    }
                    catch (Exception)
                    {
                        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(() => new MessagePage { ErrorText = { Text = "Помилка занесення сертифіката" } }.ShowDialog()));
                        return;
                    }
                }
                else
                {
                    // The token path mirrors the PFX path, but the container is opened outside the
                    // try.
                    TokenKeyManager clCer = new TokenKeyManager(AvtorCertForRequest.Container);
                    try
                    {
                        if (!clCer.SetCertificate(newCert))
                            return;
                    }
                    catch (CryptoModuleException ex)
                    {
                        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(() => new MessagePage { ErrorText = { Text = CryptoModuleException.DisplayErrorMessage(ex.Message) } }.ShowDialog()));
                        return;
                    }
                    catch (Exception)
                    {
                        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(() => new MessagePage { ErrorText = { Text = "Помилка занесення сертифіката" } }.ShowDialog()));
                        return;
                    }
                }
            }
            else  //Otherwise we get the issued cert from CA by the request Id
            {
                // For a CA-issued certificate, the container is opened first, so a bad container
                // fails before any network call.
                if (!AvtorCertForRequest.IsOnToken)
                {
                    PfxKeyManager cerContainer = null;

                    try
                    {
                        cerContainer = new PfxKeyManager(AvtorCertForRequest.Container, false); //берем pfx, на котором сгенерена заявка
                    }
                    catch (Exception)
                    {
                        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(() => new MessagePage { ErrorText = { Text = "Проблеми при роботі з pfx-контейнером. Можливо файл пошкоджено." } }.ShowDialog()));
                        return;
                    }

                    // The client uses MainWindow.baseUri and the proxy from the global settings,
                    // the same way every CA call in this page does.
                    RequestClient clCer = new RequestClient(MainWindow.baseUri);
                    clCer.Proxy = ((MainWindow)Application.Current.MainWindow).stGlobal.Config.GetSettingProxy();
                    CAWebApi.Model.CertificateModel tResCer;
                    try
                    {
                        // Any exception from the CA call is reported as the server not responding,
                        // and the method stops.
                        tResCer = clCer.GetCertificateForRequest(id);
                    }
                    catch(Exception)
                    {
                        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(() => new MessagePage { ErrorText = { Text = "Сервер ЦСК не відповідає. Перевірте файл конфігурації, повторіть запит, у разі невдачі - зв'яжіться з адміністратором ЦСК" } }.ShowDialog()));
                        return;
                    }
                    if (clCer != null)
                    {
                        try
                        {
                            newCert = new Certificate(tResCer.EncodedCertificate);
                            // The certificate is decoded from the CA's encoded bytes and written
                            // into the PFX container that holds the request key.
                            if (!cerContainer.SetCertificate(new Certificate(tResCer.EncodedCertificate)))
                                return;
                        }
                        catch (CryptoModuleException ex)
                        {
                            // CheckPrivateKeyLinkFail is swallowed: the method goes on to the
                            // old-certificate step and the refresh as if the install had
                            // succeeded. Every other module error stops here.
                            if (ex.ErrorId != (int)KeyManager.ModuleError.CheckPrivateKeyLinkFail)
                            {
                                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(() => new MessagePage { ErrorText = { Text = CryptoModuleException.DisplayErrorMessage(ex.Message) } }.ShowDialog()));
                                return;
                            }
                        }
                        catch (Exception)
                        {
                            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(() => new MessagePage { ErrorText = { Text = "Помилка занесення сертифіката" } }.ShowDialog()));
                            return;
                        }
                    }
                    else
                    {
                        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(() => new MessagePage { ErrorText = { Text = "Сертифікат не знайдено в ЦСК" } }.ShowDialog()));
                        return;
                    }
                }
                else
                {
                    // Same sequence as the PFX branch, but the certificate goes into the token
                    // container.
                    TokenKeyManager cerContainer = new TokenKeyManager(AvtorCertForRequest.Container);
                    RequestClient clCer = new RequestClient(MainWindow.baseUri);
                    clCer.Proxy = ((MainWindow)Application.Current.MainWindow).stGlobal.Config.GetSettingProxy();
                    CAWebApi.Model.CertificateModel tResCer;
                    try
                    {
                        // The CA is queried by request id; any exception is reported as the server
                        // not responding.
                        tResCer = clCer.GetCertificateForRequest(id);
                    }
                    catch(Exception)
                    {
                        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(() => new MessagePage { ErrorText = { Text = "Сервер ЦСК не відповідає. Перевірте файл конфігурації, повторіть запит, у разі невдачі - зв'яжіться з адміністратором ЦСК" } }.ShowDialog()));
                        return;
                    }
                    if (clCer != null)
                    {
                        try
                        {
                            if (!cerContainer.SetCertificate(new Certificate(tResCer.EncodedCertificate)))
                                return;
                        }
                        catch (CryptoModuleException ex)
                        {
                            // As in the PFX branch, only CheckPrivateKeyLinkFail lets the install
                            // continue.
                            if (ex.ErrorId != (int)KeyManager.ModuleError.CheckPrivateKeyLinkFail)
                            {
                                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(() => new MessagePage { ErrorText = { Text = CryptoModuleException.DisplayErrorMessage(ex.Message) } }.ShowDialog()));
                                return;
                            }
                        }
                        catch (Exception)
                        {
                            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(() => new MessagePage { ErrorText = { Text = "Помилка занесення сертифіката" } }.ShowDialog()));
                            return;
                        }
                    }
                    else
                    {
                        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(() => new MessagePage { ErrorText = { Text = "Сертифікат не знайдено в ЦСК" } }.ShowDialog()));
                        return;
                    }
                }
            }

            // A third attribute field means the request replaces an existing certificate with that
            // serial. The old certificate is removed only after the new one is installed, so a
            // failed install leaves it in place. An empty third field skips this step.
            if (tempParseAttr.Count() > 2)
            {
                string serial = tempParseAttr[2];
                if (serial != "")
                {
                    string prefix = ((MainWindow)Application.Current.MainWindow).stGlobal.Config.AlgOidPrefix;
                    List<DnCertificateContainer> avlCerts = new List<DnCertificateContainer>();
                    // Both stores are rescanned the same way as in RefreshRequest, because
                    // avtorCerts holds only request certificates and the old certificate may not
                    // be among them.
                    if (!Directory.Exists(SettingPage.GetPfxDirPath()))
                    {
                        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(() => new MessagePage { ErrorText = { Text = "Помилка доступу до робочого каталогу PFX. \nПеревірте налаштування." } }.ShowDialog()));
                        return;
                    }
                    avlCerts.AddRange(PfxKeyManager.GetCertificateList(SettingPage.GetPfxDirPath(), 0, prefix));
                    List<DnCertificateContainer> tokenCerts = new List<DnCertificateContainer>();
                    try
                    {
                        tokenCerts = TokenKeyManager.GetCertificateList(0, prefix);
                    }
                    catch (CryptoModuleException )
                    {
                        MessagePage.Show("Помилка при роботі з бібліотекою PKCS#11.", (MainWindow)Application.Current.MainWindow);
                    }
                    avlCerts.AddRange(tokenCerts);

                    // The match is on getSerialAsText against the stored text. Exactly one match
                    // is needed: none or several show a message and return without a refresh.
                    List<DnCertificateContainer> oldCertificate = avlCerts.Where(certDn => certDn.Cer.getSerialAsText() == serial).ToList(); 
                    if (oldCertificate.Count() != 1)
                    {
                        MessagePage.Show("Не знайдено сертифіката, для якого був запит на перевидачу.", (MainWindow)Application.Current.MainWindow);
                        return;
                    }
                    try
                    {
                        // The old certificate is deleted from its own container, PFX or token,
                        // which need not be the container that holds the request.
                        DnCertificateContainer OldCert = oldCertificate[0];
                        if (!OldCert.IsOnToken)
                        {
                            PfxKeyManager clCert = null;
                            try
                            {
                                clCert = new PfxKeyManager(OldCert.Container, false);
                            }
                            catch (Exception)
                            {
                                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(() => new MessagePage { ErrorText = { Text = "Проблеми при роботі з pfx-контейнером. Можливо файл пошкоджено." } }.ShowDialog()));
                                return;
                            }
                            Certificate cert = OldCert.Cer;
                            clCert.DelCertificate(cert);
                        }
                        else
                        {
                            TokenKeyManager clCert = new TokenKeyManager(OldCert.Container);
                            Certificate cert = OldCert.Cer;
                            clCert.DelCertificate(cert);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure while deleting goes through
                        // CryptoModuleException.DisplayErrorMessage with the exception's message.
                        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(() => new MessagePage { ErrorText = { Text = CryptoModuleException.DisplayErrorMessage(ex.Message) } }.ShowDialog()));
                        return;
                    }
                }
            }
            // The list is rebuilt and the same request is reselected by DN, so its new status
            // appears.
            RefreshRequest(AvtorCertForRequest);
        }

        /// <summary>
        /// Deletes the selected request certificate from its PFX or token container after the user
        /// confirms. The button is enabled only for a selected row, so the index is in range.
        /// </summary>
        private void btnDelReq_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            //Получаем текущий сертификат запроса
            DnCertificateContainer AvtorCertForRequest = avtorCerts[lwListReq.SelectedIndex];

            //Окно подтверждения удаления
            ConfirmPage cp = new ConfirmPage { IQuestion = { Text = "Ви впевнені, що хочете видалити ключ та сертифікат користувача " + AvtorCertForRequest.Cer.getSubjectName("CN").ToString() + "?" }, IMessage = { Text = "Відновлення видаленого сертифіката та ключа неможливе." } };
            // Only an explicit false result cancels.
            if (cp.ShowDialog() == false)
                return;

            //Удаляем сертификат
            if (!AvtorCertForRequest.IsOnToken)
            {
                try
                {
                    // A PFX container that fails to open stops the method without a refresh.
                    PfxKeyManager clCer = null;
                    try
                    {
                        clCer = new PfxKeyManager(AvtorCertForRequest.Container, false);
                    }
                    catch (Exception)
                    {
                        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(() => new MessagePage { ErrorText = { Text = "Проблеми при роботі з pfx-контейнером. Можливо файл пошкоджено." } }.ShowDialog()));
                        return;
                    }
                    // Errors from DelCertificate are shown, but the method still goes on to the
                    // refresh below.
                    clCer.DelCertificate(AvtorCertForRequest.Cer);
                }
                catch (CryptoModuleException ex)
                {
                    Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(() => new MessagePage { ErrorText = { Text = CryptoModuleException.DisplayErrorMessage(ex.Message) } }.ShowDialog()));
                }
                catch (Exception)
                {
                    Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(() => new MessagePage { ErrorText = { Text = "Помилка при видаленні запиту" } }.ShowDialog()));
                }
            }
            else
            {
                try
                {
                    TokenKeyManager clCer = new TokenKeyManager(AvtorCertForRequest.Container);
                    // Token deletion uses the same error handling, and the refresh still follows.
                    clCer.DelCertificate(AvtorCertForRequest.Cer);
                }
                catch (CryptoModuleException ex)
                {
                    Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(() => new MessagePage { ErrorText = { Text = CryptoModuleException.DisplayErrorMessage(ex.Message) } }.ShowDialog()));
                }
                catch (Exception)
                {
                    Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(() => new MessagePage { ErrorText = { Text = "Помилка при видаленні запиту" } }.ShowDialog()));
                }
            }

            // The deleted certificate usually no longer matches by DN, so row 0 is selected.
            // Another certificate with an equal DN would be selected instead.
            RefreshRequest(AvtorCertForRequest);
        }

        /// <summary>
        /// Prints a request form for the selected request. It picks one of four form grids on
        /// GenerationPage by request type, copies that grid's controls into a new grid, fills in
        /// values from the certificate, adds signature lines and prints the result. Cancelling the
        /// print dialog does nothing.
        /// </summary>
        private void btnPrint_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            //Выбираем куда печатаем

            PrintDialog pd = new PrintDialog();
            string Type = "";
            if (pd.ShowDialog() == true)
            {
                // This placeholder grid is replaced by one of GenerationPage's form grids in the
                // switch below.
                Grid RequestForPrint = new Grid();

                DnCertificateContainer AvtorCertForRequest = avtorCerts[lwListReq.SelectedIndex];
                int id;

                string[] tempStr = AvtorCertForRequest.Cer.getDirectoryAttribute("1.3.6.1.4.1.27990.2.6.4").Split(';');
                id = Convert.ToInt32(tempStr[0]);
                // The type stays -1 unless one of the lookups below sets it. A value of -1 later
                // sends the code to the pending-request lookup.
                int type = -1;
                if (tempStr.Count() >= 2)
                {
                    try
                    {
                        // The second field is 1-based: "1" gives type 0, "4" gives type 3. A "0"
                        // gives -1, which together with a serial in the third field looks up the
                        // issued certificate's template. A non-numeric field falls into the empty
                        // catch and keeps -1.
                        type = Convert.ToInt32(tempStr[1]) - 1;
                        if (type == -1 && tempStr.Count() >= 3)
                        {
                            CertificatesClient clCer = new CertificatesClient(MainWindow.baseUri);
                            clCer.Proxy = ((MainWindow)Application.Current.MainWindow).stGlobal.Config.GetSettingProxy();
                            try
                            {
                                // The template name of the first certificate with that serial is
                                // matched by substring. The order matters: "User Phis As Legal"
                                // also contains "Legal" and "Phis", so it must be tested first. A
                                // name matching nothing leaves type -1.
                                Type = clCer.GetCertificatesBySerialNumber(tempStr[2])[0].TemplateName;
                                if(Type.Contains("User Phis As Legal"))
                                  type = 0;
                                else
                                  if (Type.Contains("FOP"))
                                  type = 1;
                                else
                                  if (Type.Contains("Legal"))
                                  type = 2;
                                else
                                  if (Type.Contains("Phis"))
                                  type = 3;
                            }
                            catch (Exception)
                            {
                               
                            }
                        }
                    }
                    catch
                    {
                    }
                }

                // Falls back to the pending request's template name on the CA, looked up by id and
                // matched in the same order. A failure here stops the printing.
                if (type == -1)
                {
                    RequestClient clReq = new RequestClient(MainWindow.baseUri);
                    clReq.Proxy = ((MainWindow)Application.Current.MainWindow).stGlobal.Config.GetSettingProxy();
                    try
                    {
                        Type = clReq.GetPendingRequestTemplateName(id);
                        if (Type.Contains("User Phis As Legal"))
                            type = 0;
                        else
                            if (Type.Contains("FOP"))
                            type = 1;
                        else
                            if (Type.Contains("Legal"))
                            type = 2;
                        else
                            if (Type.Contains("Phis"))
                            type = 3;
                    }
                    catch (Exception)
                    {
                        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(() => new MessagePage { ErrorText = { Text = "Сервер ЦСК не відповідає. Перевірте файл конфігурації, повторіть запит, у разі невдачі - зв'яжіться з адміністратором ЦСК" } }.ShowDialog()));
                        return;
                    }
                }

                //В зависимости от типа формируем RequestForPrint по форме со страницы генерации
               
                GenerationPage gPage = ((MainWindow)Application.Current.MainWindow).genpage;
                // Maps the type to a form grid: 0 grPhisLeg, 1 grFOP, 2 grLeg, 3 grPhis. Any other
                // value, including -1, is refused as not meeting the requirements.
                switch (type)
                {
                    case 1:
                        RequestForPrint = gPage.grFOP;
                        break;
                    case 2:
                        RequestForPrint = gPage.grLeg;
                        break;
                    case 0:
                        RequestForPrint = gPage.grPhisLeg;
                        break;
                    case 3:
                        RequestForPrint = gPage.grPhis;
                        break;
                    default:
                        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(() => new MessagePage { ErrorText = { Text = "Запит не відповідає вимогам" } }.ShowDialog()));
                        return;
                }

                // The form's row count decides where the added rows begin, and its first column
                // width sets both column widths.
                var rows = RequestForPrint.RowDefinitions;
                var cols = RequestForPrint.ColumnDefinitions;

                // Layout of the new grid: row 0 is the title, row 1 the request number, and the
                // form's rows follow shifted down by 2. Six more rows come after them: public key,
                // device id, the owner's signature line and its caption, and the head's signature
                // line and its caption.
                Grid parentGrid = new Grid();
                parentGrid.Height = RequestForPrint.Height;
                parentGrid.Width = RequestForPrint.Width;
                parentGrid.ShowGridLines = false;
                parentGrid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto }); // Для заголовка
                parentGrid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto }); // Для Запит №...
                for (int i = 0; i < rows.Count; i++)  // Для всего вложенного
                {
                    parentGrid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
                }
                parentGrid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto }); // В зависимости от параметров. Показываеся когда есть открытый ключ
                parentGrid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto }); // В зависимости от параметров. Показывается когда есть идентификатор устройства
                parentGrid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto }); // В любом случае. Владелец подпись
                parentGrid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto }); 
                parentGrid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto }); // В любом случае. Керівник подпись
                parentGrid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto }); 

                // The second column is twice the first column's Value. new GridLength(temp) is in
                // pixels, so a 150-pixel first column gives a 300-pixel second column.
                parentGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = cols[0].Width }); // Для «текста»
                double temp = cols[0].Width.Value * 2;
                parentGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(temp) }); // Для «текстбокса»

                // Plain TextBoxes without borders serve as labels throughout the printed form.
                TextBox tbTitle = new TextBox() { Text = "Інформація про запит сертифіката користувача", FontSize = 24, BorderThickness = new Thickness(0) };
                parentGrid.Children.Add(tbTitle);
                Grid.SetRow(tbTitle, 0);
                Grid.SetColumnSpan(tbTitle, 2);
                Grid.SetColumn(tbTitle, 0);


                TextBox tReqNumber = new TextBox() { Text = "Запит № " + id, FontSize = 14, BorderThickness = new Thickness(0) };
                parentGrid.Children.Add(tReqNumber);
                Grid.SetRow(tReqNumber, 1);
                Grid.SetColumnSpan(tReqNumber, 2);
                Grid.SetColumn(tReqNumber, 0);

                // Walks the direct visual children of the form grid. TextBox, Label and ComboBox
                // children become new wrapped TextBoxes with the same text, Tag, row and column.
                // CheckBoxes are rebuilt separately below, and any other child type is skipped.
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(RequestForPrint); i++) // перебираем всё что вложено: лейблы, гриды и пр.
                {
                    TextBox req = null;
                    int row = 0;
                    int col = 0;
                    DependencyObject v = VisualTreeHelper.GetChild(RequestForPrint, i);
                    if (v != null && v is TextBox)
                    {
                        TextBox grChildTb = (TextBox)v;
                        req = new TextBox() { Text = grChildTb.Text, Tag = grChildTb.Tag };
                        req.TextWrapping = System.Windows.TextWrapping.Wrap;
                        row = Grid.GetRow(grChildTb);
                        col = Grid.GetColumn(grChildTb);
                    }
                    if (v != null && v is Label)
                    {
                        Label grChildLb = (Label)v;
                        req = new TextBox() { Text = grChildLb.Content.ToString(), Tag = grChildLb.Tag };
                        req.TextWrapping = System.Windows.TextWrapping.Wrap;
                        row = Grid.GetRow(grChildLb);
                        col = Grid.GetColumn(grChildLb);
                    }
                    if (v != null && v is ComboBox)
                    {
                        ComboBox grChildCb = (ComboBox)v;
                        req = new TextBox() { Text = grChildCb.Text, Tag = grChildCb.Tag };
                        row = Grid.GetRow(grChildCb);
                        col = Grid.GetColumn(grChildCb);
                    }

               
                    // Column 1 holds the form's value fields. Their Tag picks the certificate
                    // source: "EDRPOU", "DRFO" and "UNDR" read fixed directory attributes, and any
                    // other tag is passed to getSubjectName as the attribute name. A null or empty
                    // result keeps the text copied from the form.
                    if (col == 1)
                    {
                        String temp2;
                        if (req.Tag.Equals("EDRPOU"))
                        {
                            temp2 = AvtorCertForRequest.Cer.getDirectoryAttribute("1.2.804.2.1.1.1.11.1.4.2.1");
                        }
                        else
                        {
                            if (req.Tag.Equals("DRFO"))
                            {
                                temp2 = AvtorCertForRequest.Cer.getDirectoryAttribute("1.2.804.2.1.1.1.11.1.4.1.1");
                            }
                            else
                            {
                                if (req.Tag.Equals("UNDR"))
                                {
                                    temp2 = AvtorCertForRequest.Cer.getDirectoryAttribute("1.2.804.2.1.1.1.11.1.4.11.1");
                                }
                                else
                                    AvtorCertForRequest.Cer.getSubjectName(req.Tag.ToString(), out temp2);
                            }
                        }
                        // The certificate's value replaces the form text only when it is
                        // non-empty.
                        if (!String.IsNullOrEmpty(temp2))
                            req.Text = temp2;
                    }
                    if (v != null && v is CheckBox)
                    {
                        CheckBox grChildCb = (CheckBox)v;
                        CheckBox nCB = new CheckBox() { Content = grChildCb.Content.ToString() };
                        // The checkbox state comes from whether the certificate has this extended
                        // key usage, not from the on-screen checkbox. Every copied checkbox gets
                        // the same value.
                        bool check = AvtorCertForRequest.Cer.isEkuPresent("1.2.804.2.1.1.1.3.9");
                        nCB.IsChecked = check;

                        parentGrid.Children.Add(nCB);
                        // Rows are shifted by 2 to leave room for the title and the request
                        // number.
                        Grid.SetRow(nCB, Grid.GetRow(grChildCb) + 2);
                        Grid.SetColumn(nCB, Grid.GetColumn(grChildCb));
                    }
                    else if (req != null)
                    {
                        // Copied controls keep their form column and move down two rows.
                        parentGrid.Children.Add(req);
                        Grid.SetRow(req, row + 2);
                        Grid.SetColumn(req, col);
                    }

                }


                // cnt starts at 2 because of the two header rows, so the next free row is
                // RequestForPrint.RowDefinitions.Count + cnt. Example: a 10-row form puts the
                // public key in row 12 and the device id in row 13, or in row 12 when there is no
                // public key.
                int cnt = 2;  // количество добавленных строк

                byte[] tPubKey = AvtorCertForRequest.Cer.getPublicKey();
                if (tPubKey != null)
                {
                    // The public key bytes are printed as hex text, wrapped within column 1.
                    TextBox tbPubKey = new TextBox() { Text = OtherUtil.ByteArrayToStringHex(tPubKey), FontSize = 12, VerticalAlignment = VerticalAlignment.Bottom };
                    tbPubKey.TextWrapping = System.Windows.TextWrapping.Wrap;

                    parentGrid.Children.Add(tbPubKey);
                    Grid.SetRow(tbPubKey, RequestForPrint.RowDefinitions.Count + cnt);
                    Grid.SetColumn(tbPubKey, 1);
                    TextBox tbPubKeyLb = new TextBox() { Text = "Відкритий ключ: ", FontSize = 12, VerticalAlignment = VerticalAlignment.Stretch };
                    tbPubKeyLb.Height = tbPubKey.Height;
                    parentGrid.Children.Add(tbPubKeyLb);
                    Grid.SetRow(tbPubKeyLb, RequestForPrint.RowDefinitions.Count + cnt);
                    Grid.SetColumn(tbPubKeyLb, 0);
                    cnt++;
                }

                String temps;
                temps = AvtorCertForRequest.Cer.getDirectoryAttribute("1.2.804.2.1.1.1.11.1.4.7.1");
                // The device id row is filled only when the attribute is present and non-empty;
                // otherwise its row stays empty and cnt does not advance.
                if (temps != null && temps != "")
                {
                    TextBox tbSID = new TextBox() { Text = "Iдентифікатор пристрою: " + temps, FontSize = 12, VerticalAlignment = VerticalAlignment.Bottom, BorderThickness = new Thickness(0) };
                    parentGrid.Children.Add(tbSID);
                    Grid.SetRow(tbSID, RequestForPrint.RowDefinitions.Count + cnt);
                    Grid.SetColumnSpan(tbSID, 2);
                    Grid.SetColumn(tbSID, 0);
                    cnt++;
                }


                // The owner's signature line goes in column 1 beside the label, with its caption
                // one row below.
                TextBox tbVlB = new TextBox() { Text = "Власник ", FontSize = 14, VerticalAlignment = VerticalAlignment.Bottom, BorderThickness = new Thickness(0) };
                parentGrid.Children.Add(tbVlB);
                Grid.SetRow(tbVlB, RequestForPrint.RowDefinitions.Count + cnt);
                Grid.SetColumn(tbVlB, 0);
                TextBox tbVlL = new TextBox() { Text = "_____________________________________________        __________________ ", FontSize = 14, VerticalAlignment = VerticalAlignment.Bottom, BorderThickness = new Thickness(0) };
                parentGrid.Children.Add(tbVlL);
                Grid.SetRow(tbVlL, RequestForPrint.RowDefinitions.Count + cnt);
                Grid.SetColumn(tbVlL, 1);
                cnt++;
                TextBox tbSigVl = new TextBox() { Text = "                             (підпис власника ключа)                                               (дата)     ", FontSize = 10, VerticalAlignment = VerticalAlignment.Top, BorderThickness = new Thickness(0) };
                parentGrid.Children.Add(tbSigVl);
                Grid.SetRow(tbSigVl, RequestForPrint.RowDefinitions.Count + cnt);
                Grid.SetColumn(tbSigVl, 1);
                cnt++;

                // The head's signature block repeats the owner layout in the next two rows. The
                // last caption needs no cnt++, because nothing follows it.
                TextBox tbKrB = new TextBox() { Text = "Керівник ", FontSize = 14, VerticalAlignment = VerticalAlignment.Bottom, BorderThickness = new Thickness(0) };
                parentGrid.Children.Add(tbKrB);
                Grid.SetRow(tbKrB, RequestForPrint.RowDefinitions.Count + cnt);
                Grid.SetColumn(tbKrB, 0);
                TextBox tbKrL = new TextBox() { Text = "_____________________________________________        __________________ ", FontSize = 14, VerticalAlignment = VerticalAlignment.Bottom, BorderThickness = new Thickness(0) };
                parentGrid.Children.Add(tbKrL);
                Grid.SetRow(tbKrL, RequestForPrint.RowDefinitions.Count + cnt);
                Grid.SetColumn(tbKrL, 1);
                cnt++;
                TextBox tbSigKr = new TextBox() { Text = "                             (підпис керівника)                                                         (дата)     ", FontSize = 10, VerticalAlignment = VerticalAlignment.Top, BorderThickness = new Thickness(0) };
                parentGrid.Children.Add(tbSigKr);
                Grid.SetRow(tbSigKr, RequestForPrint.RowDefinitions.Count + cnt);
                Grid.SetColumn(tbSigKr, 1);

                // The grid is never placed in a window, so Measure and Arrange must run by hand
                // before PrintVisual. Example: a printable area of 800×1100 gives size 740×980,
                // arranged at (30,60) as 710×920.
                var size = new Size(pd.PrintableAreaWidth - 60, pd.PrintableAreaHeight - 120);
                parentGrid.Measure(size);
                parentGrid.Arrange(new Rect(30, 60, size.Width - 30, size.Height - 60));

                // PrintVisual sends this single visual as the print job named "Друк".
                pd.PrintVisual(parentGrid, "Друк");
            }
        }
    }
}
