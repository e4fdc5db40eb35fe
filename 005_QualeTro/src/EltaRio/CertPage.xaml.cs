/*
 * Lists the user's key and certificate pairs from a PFX working directory and a PKCS#11 token,
 * filtered by usage, and lets the user view or delete one, check its status at the CA web service,
 * and send a revoke, block, unblock or reissue request for it. RefreshCerts rebuilds allCerts and
 * binds only their Dn strings to cbKey, so every handler maps the selection back by matching
 * cbKey.Text against Dn. The combo contents and allCerts must therefore stay in step. A status
 * check drives ChangeUIAccordingToCertStatus, which enables request options from the certificate
 * status combined with the config permission flags. Requests sent from this page are kept in
 * records, and a pending one keeps the request controls locked until a later check finds it
 * completed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using BridaVia;
using CAWebApi.Model;
using CAWebApi.Client;
using Microsoft.Win32;
using System.IO;
using CAWebApi.Model.Enum;
using System.Threading;

namespace EltaRio
{
    public partial class CertPage : Page
    {
        /// <summary>
        /// Certificates currently offered in cbKey, in the same order as the combo items. An index
        /// found here by Dn therefore matches the combo entry. RefreshCerts replaces the whole
        /// list.
        /// </summary>
        private List<DnCertificateContainer> allCerts = new List<DnCertificateContainer>();
        /// <summary>
        /// In-memory log of requests sent from this page while the page instance lives.
        /// btnCheckSt_Click reads the latest entry for the selected Dn to decide whether a pending
        /// request still blocks new ones.
        /// </summary>
        private List<RequestLogRecord> records = new List<RequestLogRecord>();

        /// <summary>
        /// Re-read from config on every refresh and passed to both key managers'
        /// GetCertificateList, so a changed setting takes effect at the next refresh.
        /// </summary>
        private string algOidPrefix;

        public CertPage()
        {
            InitializeComponent();
            // WPF raises Loaded each time the page enters the visual tree, so the certificate list
            // is rebuilt whenever the page is shown in the frame, not only once after
            // construction.
            this.Loaded += new RoutedEventHandler(Window_Loaded);
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Starts with the status text cleared and every request control disabled; only a
            // successful status check enables them.
            this.ChangeUIAccordingToCertStatus(CertificateStatus.Undefined);

            // The wait cursor covers synchronous work, since RefreshCerts reads the PFX directory
            // and the token on the UI thread.
            this.Cursor = Cursors.Wait;
            // The check button is disabled when none of the four permission flags is set while
            // bSaveReq is set. RefreshCerts below sets btnCheckSt.IsEnabled again from whether any
            // certificate was found.
            if (!((MainWindow)App.Current.MainWindow).stGlobal.Config.bCanReissue && !((MainWindow)App.Current.MainWindow).stGlobal.Config.bCanBlock &&
                !((MainWindow)App.Current.MainWindow).stGlobal.Config.bCanResume && !((MainWindow)App.Current.MainWindow).stGlobal.Config.bCanRevoke &&
                ((MainWindow)App.Current.MainWindow).stGlobal.Config.bSaveReq)
            {
                btnCheckSt.IsEnabled = false;
            }
            // Index 0 is the entry that the handlers translate to usage 1, which matches the
            // literal passed to RefreshCerts next.
            cbCertUsage.SelectedIndex = 0;
            this.RefreshCerts(1);
            this.Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// Collects certificates for usageCert from the PFX directory and then from the token,
        /// drops filtered ones, and rebinds cbKey. It then resets the buttons, the status text and
        /// the send button. If the PFX directory is missing, allCerts stays empty and cbKey keeps
        /// its previous items, so Dn lookups return -1 until a later refresh succeeds.
        /// </summary>
        private void RefreshCerts(uint usageCert)
        {
            // Cleared first so that an early return below never leaves entries from a previous
            // usage filter.
            this.allCerts.Clear();

            this.algOidPrefix = ((MainWindow)App.Current.MainWindow).stGlobal.Config.AlgOidPrefix;

            List<DnCertificateContainer> tmpCerts = new List<DnCertificateContainer>();

            if (!System.IO.Directory.Exists(SettingPage.GetPfxDirPath()))
            {
                // Error dialogs are queued with BeginInvoke, so they appear after the current
                // handler finishes instead of blocking it midway. The same pattern recurs
                // throughout the page.
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(delegate ()
                {
                    MessagePage pg = new MessagePage();
                    pg.ErrorText.Text = "Помилка доступу до робочого каталогу PFX. \nПеревірте налаштування.";
                    pg.ShowDialog();
                }));
                return;
            }
            // PFX certificates are added before token ones, and this order decides the order of
            // the combo items.
            tmpCerts.AddRange(PfxKeyManager.GetCertificateList(SettingPage.GetPfxDirPath(), usageCert, this.algOidPrefix));

            try
            {
                // A CryptoModuleException from the token side is reported but not fatal, so the
                // PFX certificates are still listed. Other exception types are not caught here.
                tmpCerts.AddRange(TokenKeyManager.GetCertificateList(usageCert, this.algOidPrefix));
            }
            catch (CryptoModuleException)
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(delegate ()
                {
                    MessagePage pg = new MessagePage();
                    pg.ErrorText.Text = "Помилка доступу до бібліотеки PKCS#11.";
                    pg.ShowDialog();
                }));
            }

            // Keeps only certificates for which getDirectoryAttribute returns null for this OID;
            // any certificate that carries the attribute is hidden from the page.
            this.allCerts = tmpCerts.Where(certDn => certDn.Cer.getDirectoryAttribute("1.3.6.1.4.1.27990.2.6.4") == null).ToList();

            // The combo is bound to a separate snapshot list of Dn strings, not to the containers.
            // If two certificates share a Dn, FindIndex in the handlers always resolves to the
            // first one.
            Binding comboBinding = new Binding { Source = this.allCerts.Select(x => x.Dn).ToList() };
            cbKey.SetBinding(ComboBox.ItemsSourceProperty, comboBinding);

            // Selecting item 0 makes cbKey.Text equal to that certificate's Dn, and that text is
            // the key every handler looks up.
            if (comboBinding.Source != null && this.allCerts.Count > 0)
            {
                cbKey.SelectedIndex = 0;
                int index = allCerts.FindIndex(x => x.Dn == cbKey.Text);
                btnCheckSt.IsEnabled = true;
                btnDel.IsEnabled = true;
                btnShow.IsEnabled = true;
            } else
            {
                // The placeholder text matches no Dn, so Show, Delete, Check and Send lookups all
                // yield -1 while it is displayed.
                cbKey.Text = "---оберіть сертифікат---";
                btnCheckSt.IsEnabled = false;
                btnDel.IsEnabled = false;
                btnShow.IsEnabled = false;
            }

            // Each refresh clears the status and disables sending, so a new status check must
            // happen before a request can be sent for the current selection.
            tStatus.Text = "";
            btnSendRequest.IsEnabled = false;
        }

        /// <summary>
        /// Looks up the CA's records for a certificate by the hex form of its subject key
        /// identifier. It returns null both when the identifier is empty and when the web call
        /// throws, so callers cannot tell those two cases apart. An empty list means the CA has no
        /// matching record.
        /// </summary>
        public static List<CertificateModel> GetCertificateStatus(BridaVia.Certificate cert)
        {
            string publicKeyId = OtherUtil.ByteArrayToStringHex(cert.getSubjectKeyIdentifier());

            // The client's proxy comes from the global config, the same way every other web client
            // on this page gets it.
            CertificatesClient certClient = new CertificatesClient(MainWindow.baseUri)
            {
                Proxy = ((MainWindow)App.Current.MainWindow).stGlobal.Config.GetSettingProxy()
            };

            // A certificate without a subject key identifier yields an empty string and is treated
            // like a failed lookup.
            if (String.IsNullOrEmpty(publicKeyId))
            {
                return null;
            }
            try
            {
                return certClient.GetCertificatesByPublicKeyId(publicKeyId);
            }
            catch (Exception)
            {
                // Any exception from the call, whether network, server or parsing, becomes null.
                return null;
            }
        }




        /// <summary>
        /// Resets all radio buttons, writes the status text, then enables each request option only
        /// when the status allows it and the matching config flag is true. Send starts enabled and
        /// is disabled only for Undefined and unlisted statuses. In the Issued, Renewed and Revoked
        /// cases lCause and cbCause keep whatever state they already had; otherwise
        /// rbRevoke_Checked and rbRevoke_Unchecked drive them.
        /// </summary>
        private void ChangeUIAccordingToCertStatus(CertificateStatus certStatus)
        {
            // Set switches to default because user can change certificate
            this.rbRevoke.IsChecked = false;
            this.rbBlock.IsChecked = false;
            this.rbUnblock.IsChecked = false;
            this.rbReIssue.IsChecked = false;
            this.btnSendRequest.IsEnabled = true;

            // btnCheckSt_Click writes the same text just before calling this, so the status text
            // is always set here as well.
            this.tStatus.Text = KeyManager.GetCertificateStatusText(certStatus);
            switch (certStatus)
            {
                // Undefined stands for no known status. It is used at load time and at the start
                // of each check, so all options are off until a real status arrives.
                case CertificateStatus.Undefined:
                    this.rbRevoke.IsEnabled = false;
                    this.lCause.IsEnabled = false;
                    this.cbCause.IsEnabled = false;
                    this.rbBlock.IsEnabled = false;
                    this.rbUnblock.IsEnabled = false;
                    this.rbReIssue.IsEnabled = false;
                    this.rbReIssue.IsChecked = false;
                    this.rbRevoke.IsChecked = false;
                    this.rbBlock.IsChecked = false;
                    this.rbUnblock.IsChecked = false;
                    this.btnSendRequest.IsEnabled = false;
                    break;

                // Issued and Renewed share one rule: revoke, block and reissue each follow their
                // permission flag, and unblock is never offered.
                case CertificateStatus.Issued:
                case CertificateStatus.Renewed:
                    this.rbRevoke.IsEnabled = ((MainWindow)App.Current.MainWindow).stGlobal.Config.bCanRevoke;
                    this.rbBlock.IsEnabled = ((MainWindow)App.Current.MainWindow).stGlobal.Config.bCanBlock;
                    this.rbReIssue.IsEnabled = ((MainWindow)App.Current.MainWindow).stGlobal.Config.bCanReissue;
                    this.rbUnblock.IsEnabled = false;
                    break;

                // A blocked certificate can only be revoked or unblocked, per config. lCause
                // follows the revoke permission, but cbCause stays off until rbRevoke is actually
                // checked.
                case CertificateStatus.Blocked:
                    this.rbRevoke.IsEnabled = ((MainWindow)App.Current.MainWindow).stGlobal.Config.bCanRevoke;
                    this.lCause.IsEnabled = ((MainWindow)App.Current.MainWindow).stGlobal.Config.bCanRevoke;
                    this.cbCause.IsEnabled = false;
                    this.rbBlock.IsEnabled = false;
                    this.rbReIssue.IsEnabled = false;
                    this.rbUnblock.IsEnabled = ((MainWindow)App.Current.MainWindow).stGlobal.Config.bCanResume;
                    break;

                // Revoked gets the same enablement as Issued.
                case CertificateStatus.Revoked:
                    this.rbRevoke.IsEnabled = ((MainWindow)App.Current.MainWindow).stGlobal.Config.bCanRevoke;
                    this.rbBlock.IsEnabled = ((MainWindow)App.Current.MainWindow).stGlobal.Config.bCanBlock;
                    this.rbReIssue.IsEnabled = ((MainWindow)App.Current.MainWindow).stGlobal.Config.bCanReissue;
                    this.rbUnblock.IsEnabled = false;
                    break;

                // Any other status disables every option, including send.
                default:
                    this.rbRevoke.IsEnabled = false;
                    this.lCause.IsEnabled = false;
                    this.cbCause.IsEnabled = false;
                    this.rbBlock.IsEnabled = false;
                    this.rbUnblock.IsEnabled = false;
                    this.rbReIssue.IsEnabled = false;
                    this.btnSendRequest.IsEnabled = false;
                    break;
            }
        }

        /// <summary>
        /// Marks this page as MainWindow.currentpage and then shows MainWindow's shared info page.
        /// Navigation reuses page instances held by MainWindow, so fields such as records survive
        /// between visits.
        /// </summary>
        private void InfoClick(object sender, RoutedEventArgs e)
        {
            ((MainWindow)App.Current.MainWindow).currentpage = this;
            InfoPage page = ((MainWindow)App.Current.MainWindow).infopage;
            ((MainWindow)App.Current.MainWindow).frame.Content = page;
        }

        private void Button_ClickGen(object sender, RoutedEventArgs e)
        {
            ((MainWindow)App.Current.MainWindow).frame.Content = ((MainWindow)App.Current.MainWindow).genpage;
        }

        private void Button_ClickCert(object sender, RoutedEventArgs e)
        {
        }

        private void Button_ClickSign(object sender, RoutedEventArgs e)
        {
            ((MainWindow)App.Current.MainWindow).frame.Content = ((MainWindow)App.Current.MainWindow).signpage;
        }

        private void Button_ClickCheck(object sender, RoutedEventArgs e)
        {
            ((MainWindow)App.Current.MainWindow).frame.Content = ((MainWindow)App.Current.MainWindow).checkpage;
        }

        private void Button_ClickEncrypt(object sender, RoutedEventArgs e)
        {
            ((MainWindow)App.Current.MainWindow).frame.Content = ((MainWindow)App.Current.MainWindow).encryptpage;
        }

        private void Button_ClickDecrypt(object sender, RoutedEventArgs e)
        {
            ((MainWindow)App.Current.MainWindow).frame.Content = ((MainWindow)App.Current.MainWindow).decryptpage;
        }

        private void Button_ClickSettings(object sender, RoutedEventArgs e)
        {
            ((MainWindow)App.Current.MainWindow).frame.Content = ((MainWindow)App.Current.MainWindow).settingpage;
        }

        private void Button_ClickReq(object sender, RoutedEventArgs e)
        {
            ((MainWindow)App.Current.MainWindow).frame.Content = ((MainWindow)App.Current.MainWindow).reqpage;
        }

        /// <summary>
        /// Opens the standard Windows certificate dialog for the selected certificate.
        /// </summary>
        private void btnShow_Click(object sender, RoutedEventArgs e)
        {
            // Returns -1 when the combo shows the placeholder or text that matches no listed Dn.
            int index = allCerts.FindIndex(x => x.Dn == cbKey.Text);
            if (index < 0)
            {
                this.Dispatcher.BeginInvoke
                (System.Windows.Threading.DispatcherPriority.Normal, new System.Threading.ThreadStart(delegate
                {
                    MessagePage pg = new MessagePage();
                    pg.ErrorText.Text = "Не знайдено сертифікат";
                    pg.ShowDialog();
                }));

                // Focus returns to the combo so the user can pick a valid entry.
                cbKey.Focus();
                return;
            }
            
            // The certificate's DER encoding from getEncoded is loaded into an X509Certificate2
            // only for display; X509Certificate2UI.DisplayCertificate shows it modally.
            X509Certificate2UI.DisplayCertificate(new X509Certificate2(allCerts[index].Cer.getEncoded()));
        }

        /// <summary>
        /// Deletes the selected key and certificate after confirmation, then reloads the list with
        /// the current usage filter. Declining the confirmation, or any error, returns before the
        /// reload.
        /// </summary>
        private void btnDel_Click(object sender, RoutedEventArgs e)
        {
            int index = allCerts.FindIndex(x => x.Dn == cbKey.Text);
            if (index < 0)
            {
                this.Dispatcher.BeginInvoke
                (System.Windows.Threading.DispatcherPriority.Normal, new System.Threading.ThreadStart(delegate
                {
                    MessagePage pg = new MessagePage();
                    pg.ErrorText.Text = "Не знайдено сертифікат";
                    pg.ShowDialog();
                }));

                cbKey.Focus();
                return;
            }

            try
            {
                DnCertificateContainer cert = allCerts[index];

                // The question names the certificate's subject CN so the user can see which key
                // will be removed.
                ConfirmPage confPage = new ConfirmPage()
                {
                    IQuestion = { Text = "Ви впевнені, що хочете видалити ключ та сертифікат користувача " + cert.Cer.getSubjectName("CN").ToString() + "?" },
                    IMessage = { Text = "Відновлення видаленого сертифіката та ключа неможливе." },
                };
                // Only an explicit false cancels here, whereas the reissue confirmation in
                // btnSendRequest_Click requires true to continue.
                if (confPage.ShowDialog() == false)
                {
                    return;
                }

                // IsOnToken chooses the storage: a PFX container opened with false as the second
                // argument, or a token manager addressed by the container name.
                if (!cert.IsOnToken)
                {
                    PfxKeyManager mngr = null;
                    try
                    {
                        // A constructor failure is reported as a damaged file. That message is
                        // shown synchronously, unlike the queued dialogs.
                        mngr = new PfxKeyManager(cert.Container, false);
                    }
                    catch (Exception)
                    {
                        MessagePage pg = new MessagePage();
                        pg.ErrorText.Text = "Помилка роботи з контейнером. Можливо файл пошкоджено.";
                        pg.ShowDialog();
                        return;
                    }
                    Certificate certV = cert.Cer;
                    mngr.DelCertificate(certV);
                }
                else
                {
                    TokenKeyManager tokenkeyMngr = new TokenKeyManager(cert.Container);
                    Certificate certV = cert.Cer;
                    tokenkeyMngr.DelCertificate(certV);
                }
            }
            catch (CryptoModuleException ex)
            {
                // A cancellation by the user ends silently, without an error dialog and without a
                // reload.
                if (ex.ErrorId == (int)ErrorCodes.ERR_CANCELED_BY_USER)
                {
                    return;
                }
                this.Dispatcher.BeginInvoke
                (System.Windows.Threading.DispatcherPriority.Normal, new System.Threading.ThreadStart(delegate
                {
                    MessagePage pg = new MessagePage();
                    pg.ErrorText.Text = CryptoModuleException.DisplayErrorMessage(ex.Message);
                    pg.ShowDialog();
                }));
                return;
            }
            catch (Exception ex)
            {
                this.Dispatcher.BeginInvoke
                (System.Windows.Threading.DispatcherPriority.Normal, new System.Threading.ThreadStart(delegate
                {
                    MessagePage pg = new MessagePage();
                    pg.ErrorText.Text = CryptoModuleException.DisplayErrorMessage(ex.Message);
                    pg.ShowDialog();
                }));
                return;
            }

            // Maps the usage combo to the filter value: index 0 gives 1 and any other index gives
            // 2. The list then reflects the current filter after the deletion.
            uint usageCert = 0;
            if (this.cbCertUsage.SelectedIndex == 0)
            {
                // Sign
                usageCert = 1;
            }
            else
            {
                // Encipherment or KeyAgreement
                usageCert = 2;
            }

            this.RefreshCerts(usageCert);
        }

        /// <summary>
        /// Any change of selection disables every request control. Only btnCheckSt_Click can enable
        /// them again, through ChangeUIAccordingToCertStatus.
        /// </summary>
        private void cbKey_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.rbRevoke.IsEnabled = false;
            this.lCause.IsEnabled = false;
            this.cbCause.IsEnabled = false;
            this.rbBlock.IsEnabled = false;
            this.rbUnblock.IsEnabled = false;
            this.rbReIssue.IsEnabled = false;
            this.btnSendRequest.IsEnabled = false;
        }

        /// <summary>
        /// Reloads on every drop-down opening, so newly added PFX files or a newly inserted token
        /// appear. Because RefreshCerts sets SelectedIndex to 0 when certificates exist, opening
        /// the list also moves the selection to the first entry.
        /// </summary>
        private void cbKey_DropDownOpened(object sender, EventArgs e)
        {
            
            uint usageCert = 0;
            if (this.cbCertUsage.SelectedIndex == 0)
            {
                // Sign
                usageCert = 1;
            }
            else
            {
                // Encipherment or KeyAgreement
                usageCert = 2;
            }
            this.RefreshCerts(usageCert);
        }

        /// <summary>
        /// Resolves the selected certificate, fetches its CA status and applies it to the controls.
        /// It then checks whether a request previously logged for the same Dn is still pending.
        /// </summary>
        private void btnCheckSt_Click(object sender, RoutedEventArgs e)
        {
            // Everything is cleared and disabled first, so every early return below leaves the
            // request controls off.
            this.tStatus.Text = "";
            this.ChangeUIAccordingToCertStatus(CertificateStatus.Undefined);

            int index = allCerts.FindIndex(x => x.Dn == cbKey.Text);
            if (index < 0)
            {
                this.Dispatcher.BeginInvoke
                (System.Windows.Threading.DispatcherPriority.Normal, new System.Threading.ThreadStart(delegate
                {
                    MessagePage pg = new MessagePage();
                    pg.ErrorText.Text = "Не вибрано ключ";
                    pg.ShowDialog();
                }));
                return;
            }

            //Check Certificate Status
            List<CertificateModel> certStatus = GetCertificateStatus(allCerts[index].Cer);

            // Three cases stop the check, each with its own message: null means the lookup failed
            // or there was no key identifier, zero means the CA has no record, and more than one
            // means the key identifier is ambiguous.
            if (certStatus == null)
            {
                this.Dispatcher.BeginInvoke
                (System.Windows.Threading.DispatcherPriority.Normal, new System.Threading.ThreadStart(delegate
                {
                    MessagePage pg = new MessagePage();
                    pg.ErrorText.Text = "Не вдалось перевірити статус сертифіката. " +
                        "Можливо, сервер ЦСК не відповідає, перевірте файл конфігурації.";
                    pg.ShowDialog();
                }));
                return;
            }

            if (certStatus.Count == 0)
            {
                this.Dispatcher.BeginInvoke
                (System.Windows.Threading.DispatcherPriority.Normal, new System.Threading.ThreadStart(delegate
                {
                    MessagePage pg = new MessagePage();
                    pg.ErrorText.Text = "Не знайдено вказаний сертифікат в базі даних ЦСК";
                    pg.ShowDialog();
                }));
                return;
            }

            if (certStatus.Count != 1)
            {
                this.Dispatcher.BeginInvoke
                (System.Windows.Threading.DispatcherPriority.Normal, new System.Threading.ThreadStart(delegate
                {
                    MessagePage pg = new MessagePage();
                    pg.ErrorText.Text = "Знайдено декілька сертифікатів з однаковим ідентифікатором ключа";
                    pg.ShowDialog();
                }));
                return;
            }

            // Exactly one record reached this point, and its Status drives both the text and the
            // enabled options.
            this.tStatus.Text = KeyManager.GetCertificateStatusText(certStatus[0].Status);
            this.ChangeUIAccordingToCertStatus(certStatus[0].Status);

            // FindLast picks the most recent request that this page logged for the same Dn text.
            RequestLogRecord notCompleteRecord = records.FindLast(x => x.nCert == cbKey.Text);
            if (notCompleteRecord != null)
            {
                // The stored WebId is converted to int to ask the CA for the request status text.
                // Only an exact match with this one status text counts as completed.
                string reqStatsu = KeyManager.GetRequestStatus(Convert.ToInt32(notCompleteRecord.WebId));
                if (reqStatsu == "Засвідчено")
                {
                    // A completed request unlocks sending and hides the pending-request labels.
                    // The radio options keep the state that ChangeUIAccordingToCertStatus gave
                    // them.
                    this.btnSendRequest.IsEnabled = true;
                    this.lInfoRequest.Visibility = System.Windows.Visibility.Hidden;
                    this.lNeedCheck.Visibility = System.Windows.Visibility.Hidden;
                }
                else
                {
                    // The format uses only placeholders {1} and {2}, so cbKey.Text is passed but
                    // not shown. For example, WebId 42 with reason R gives the request number 42
                    // and R in the label.
                    this.lInfoRequest.Content = String.Format("Надіслано запит #{1} на {2}.", cbKey.Text, notCompleteRecord.WebId, notCompleteRecord.Reason);
                    this.lInfoRequest.Visibility = System.Windows.Visibility.Visible;
                    this.lNeedCheck.Visibility = System.Windows.Visibility.Visible;
                    this.rbBlock.IsEnabled = false;
                    this.rbReIssue.IsEnabled = false;
                    this.rbRevoke.IsEnabled = false;
                    this.lCause.IsEnabled = false;
                    this.cbCause.IsEnabled = false;
                    this.rbUnblock.IsEnabled = false;
                    this.btnSendRequest.IsEnabled = false;
                }

                // The fetched status text is stored on the record that Find returns, which is the
                // earliest record for this Dn.
                records.Find(x => x.nCert == cbKey.Text).StatusMessage = reqStatsu;
            }
        }

        /// <summary>
        /// Selecting revoke resets the cause to index 0, which btnSendRequest_Click maps to reason
        /// code 0, and enables the cause controls.
        /// </summary>
        private void rbRevoke_Checked(object sender, RoutedEventArgs e)
        {
            this.cbCause.SelectedIndex = 0;
            this.lCause.IsEnabled = true;
            this.cbCause.IsEnabled = true;
        }

        /// <summary>
        /// Derives a reason code from the checked option. Reissue alone (code 9 without revoke)
        /// takes its own path: it signs a reissue request, registers it, fetches and stores the new
        /// certificate, and deletes the old one. That path returns on success. Every other option
        /// sends a status-change request. Both a pending reissue and a sent status change end by
        /// logging the request and locking the controls.
        /// </summary>
        private void btnSendRequest_Click(object sender, RoutedEventArgs e)
        {
            int index = allCerts.FindIndex(x => x.Dn == cbKey.Text);
            if (index < 0)
            {
                this.Dispatcher.BeginInvoke
                (System.Windows.Threading.DispatcherPriority.Normal, new System.Threading.ThreadStart(delegate
                {
                    MessagePage pg = new MessagePage();
                    pg.ErrorText.Text = "Не вибрано ключ";
                    pg.ShowDialog();
                }));
                cbKey.Focus();
                return;
            }

            BridaVia.Certificate cert = allCerts[index].Cer;
            string container = allCerts[index].Container;
            KeyManager keyMngr;

            // This client and model are used by the reissue path; the status-change path creates
            // fresh ones before it sends.
            RequestClient reqClient = new RequestClient(MainWindow.baseUri);
            reqClient.Proxy = ((MainWindow)App.Current.MainWindow).stGlobal.Config.GetSettingProxy();
            RequestModel reqModel = new RequestModel();
            // Every path that reaches the log line has first overwritten nowTime with UtcNow, so
            // the later ToLocalTime call converts from UTC.
            DateTime nowTime = DateTime.Now;
            byte reasonRevokeCode = 0;
            int reqId = 0;

            if (this.rbRevoke.IsChecked.Value)
            {
                // Revocation asks for confirmation before a cause is read; declining returns with
                // nothing sent.
                if (new ConfirmPage() {
                    IQuestion = { Text = "Ви впевнені, що хочете надіслати запит на скасування сертифіката?" },
                    IMessage = { Text = "Відновлення скасованого сертифіката неможливе." }
                }.ShowDialog() == false)
                {
                    return;
                }
                
                // Cause index mapping: 1 gives 3, 2 gives 1, 3 gives 2, 4 gives 5 and 5 gives 9.
                // Index 0 and any unlisted index keep 0.
                reasonRevokeCode = 0;
                switch (cbCause.SelectedIndex)
                {
                    case 1:
                        reasonRevokeCode = 3;
                        break;
                    case 2:
                        reasonRevokeCode = 1;
                        break;
                    case 3:
                        reasonRevokeCode = 2;
                        break;
                    case 4:
                        reasonRevokeCode = 5;
                        break;
                    case 5:
                        reasonRevokeCode = 9;
                        break;
                }
            }
            else if (this.rbBlock.IsChecked.Value)
            {
                // Block, unblock and reissue use the fixed codes 6, 8 and 9.
                reasonRevokeCode = 6;
            } else if (this.rbUnblock.IsChecked.Value)
            {
                reasonRevokeCode = 8;
            } else if (this.rbReIssue.IsChecked.Value)
            {
                reasonRevokeCode = 9;
            } else
            {
                // Reached when no request option is checked, for example right after a status
                // check, which clears every radio button.
                this.Dispatcher.BeginInvoke
                (System.Windows.Threading.DispatcherPriority.Normal, new System.Threading.ThreadStart(delegate
                {
                    MessagePage pg = new MessagePage();
                    pg.ErrorText.Text = "Не вибрано тип запиту";
                    pg.ShowDialog();
                }));
                return;
            }

            // Revoke with cause index 5 also produces code 9, but the revoke check keeps it out of
            // the reissue path and sends it as a status change.
            if (!this.rbRevoke.IsChecked.Value && reasonRevokeCode == 9)
            {
                // Any result other than true, including null, cancels the reissue.
                if (new ConfirmPage() {
                    IQuestion = { Text = "Ви впевнені, що хочете згенерувати запит на перевидачу сертифіката?" },
                    IMessage = { Text = "Після обробки запиту в ЦСК поточний сертифікат буде знищено і замінено на новий. Відновлення знищеного сертифіката неможливе." }
                }.ShowDialog() != true)
                {
                    return;
                }
                nowTime = DateTime.UtcNow;

                // The request object is kept because, if the certificate is not ready yet, the
                // request id and old serial are inserted into it and stored in the container.
                Pkcs10Request req;
                try
                {
                    // Both storages generate a reissue request for the current certificate and
                    // sign it with the old certificate and the UTC time. Only the flag passed to
                    // GenerateCertReIssueRequest and the manager type differ.
                    if (allCerts[index].IsOnToken)
                    {
                        keyMngr = new TokenKeyManager(container);
                        req = keyMngr.GenerateCertReIssueRequest(cert, true);
                        reqModel.EncodedRequest = ((TokenKeyManager)keyMngr).SignReissueReq(req, cert, nowTime, container);
                    }
                    else
                    {
                        try
                        {
                            keyMngr = new PfxKeyManager(allCerts[index].Container, false);
                        } catch (Exception)
                        {
                            MessagePage pg = new MessagePage();
                            pg.ErrorText.Text = "Помилка роботи з контейнером. Можливо файл пошкоджено.";
                            pg.ShowDialog();
                            // Failures in the reissue path re-enable the send button so the user
                            // can retry at once.
                            btnSendRequest.IsEnabled = true;
                            return;
                        }
                        req = keyMngr.GenerateCertReIssueRequest(cert, false);
                        reqModel.EncodedRequest = ((PfxKeyManager)keyMngr).SignReissueReq(req, cert, nowTime, container);
                    }
                }
                catch (CryptoModuleException ex)
                {
                    // User cancellation suppresses the error dialog but still re-enables sending.
                    if (ex.ErrorId != (int)ErrorCodes.ERR_CANCELED_BY_USER) {
                        this.Dispatcher.BeginInvoke
                        (System.Windows.Threading.DispatcherPriority.Normal, new System.Threading.ThreadStart(delegate
                        {
                            MessagePage pg = new MessagePage();
                            pg.ErrorText.Text = CryptoModuleException.DisplayErrorMessage(ex.Message);
                            pg.ShowDialog();
                        }));
                    }
                    btnSendRequest.IsEnabled = true;
                    return;
                }

                // Set when the CA accepted the request but the new certificate could not be
                // fetched yet. The flow then skips old key removal and falls through to logging
                // and locking.
                bool nonAutomaticReissue = false;
                try {
                    // The returned CA request id is used both to fetch the certificate and for the
                    // log entry.
                    reqId = reqClient.CreateRegisteredRequest(reqModel);
                } 
                catch (Exception ex)
                {
                    this.Dispatcher.BeginInvoke
                    (System.Windows.Threading.DispatcherPriority.Normal, new System.Threading.ThreadStart(delegate
                    {
                        MessagePage pg = new MessagePage();
                        pg.ErrorText.Text = "Помилка обробки запиту. Зверніться до адміністратора ЦСК. " + ex.Message;
                        pg.ShowDialog();
                    }));
                    btnSendRequest.IsEnabled = true;
                    return;
                }
                CertificateModel singleCert = null;

                // The PFX and token branches mirror each other. They differ only in how the
                // certificate is stored: SetCertificateDirect followed by SaveContainer, or
                // SetCertificate.
                if (!allCerts[index].IsOnToken)
                {
                    try
                    {
                        // The first fetch is retried once after a 3-second sleep. If the retry
                        // succeeds, singleCert is set and both failure checks below are skipped.
                        singleCert = reqClient.GetCertificateForRequest(reqId);
                    } catch(Exception exc)
                    {
                        Thread.Sleep(3000);
                        try
                        {
                            singleCert = reqClient.GetCertificateForRequest(reqId);
                        }
                        catch (Exception exc1)
                        {
                            exc = exc1;
                        }

                        // When the second attempt also fails and its message contains NotFound,
                        // the request is treated as still in processing. The user gets an
                        // informational dialog, and the container saves a certificate built from
                        // the request with the CA request id and the old serial inserted.
                        if (singleCert == null && exc.Message.Contains("NotFound"))
                        {
                            this.Dispatcher.BeginInvoke
                            (System.Windows.Threading.DispatcherPriority.Normal, new System.Threading.ThreadStart(delegate
                            {
                                MessagePage pg = new MessagePage() { imError = { Visibility = System.Windows.Visibility.Hidden}, imOk = { Visibility = System.Windows.Visibility.Visible} };
                                pg.ErrorText.Text = "Запит знаходиться в обробці. Для завершення перевидачі сертифіката скористайтесь пунктом меню 'Робота з запитами'.";
                                pg.ShowDialog();
                            }));
                            Pkcs10Request notCompleteReq = KeyManager.InsertCARequestIdAndSerial(req, reqId, allCerts[index].Cer.getSerialAsText());
                            ((PfxKeyManager)keyMngr).SetCertificateDirect(new Certificate(notCompleteReq.getEncodedAsCert()));
                            ((PfxKeyManager)keyMngr).SaveContainer();
                            nonAutomaticReissue = true;
                        }
                        else if (singleCert == null)
                        {
                            this.Dispatcher.BeginInvoke
                            (System.Windows.Threading.DispatcherPriority.Normal, new System.Threading.ThreadStart(delegate
                            {
                                MessagePage pg = new MessagePage();
                                pg.ErrorText.Text = "Сервер ЦСК не відповідає. Перевірте файл конфігурації, повторіть запит, у разі невдачі - зв'яжіться з адміністратором ЦСК";
                                pg.ShowDialog();
                            }));
                            btnSendRequest.IsEnabled = true;
                            return;
                        }
                    }
                    if (!nonAutomaticReissue)
                    {
                        if (reqClient != null)
                        {
                            // Stores the issued certificate in the PFX container and saves it. A
                            // failure here is reported as a file permission problem, and the old
                            // key is then not removed.
                            try
                            {
                                ((PfxKeyManager)keyMngr).SetCertificateDirect(new Certificate(singleCert.EncodedCertificate));
                                ((PfxKeyManager)keyMngr).SaveContainer();
                            }
                            catch (Exception)
                            {
                                this.Dispatcher.BeginInvoke
                                (System.Windows.Threading.DispatcherPriority.Normal, new System.Threading.ThreadStart(delegate
                                {
                                    MessagePage pg = new MessagePage();
                                    pg.ErrorText.Text = "Помилка при збереженні файлу. Впевніться, що Вам надані відповідні права.";
                                    pg.ShowDialog();
                                }));
                                btnSendRequest.IsEnabled = true;
                                return;
                            }
                        }
                        else
                        {
                            this.Dispatcher.BeginInvoke
                            (System.Windows.Threading.DispatcherPriority.Normal, new System.Threading.ThreadStart(delegate
                            {
                                MessagePage pg = new MessagePage();
                                pg.ErrorText.Text = "Сертифікат не знайдено в ЦСК";
                                pg.ShowDialog();
                            }));
                            btnSendRequest.IsEnabled = true;
                            return;
                        }
                    }
                }
                else
                {
                    // Token counterpart of the fetch above, with the same retry and the same
                    // NotFound handling.
                    try
                    {
                        singleCert = reqClient.GetCertificateForRequest(reqId);
                    }
                    catch (Exception exc)
                    {
                        Thread.Sleep(3000);
                        try
                        {
                            singleCert = reqClient.GetCertificateForRequest(reqId);
                        }
                        catch (Exception exc1)
                        {
                            exc = exc1;
                        }

                        // A pending token request stores the placeholder certificate through
                        // SetCertificate. No separate save step is called for the token.
                        if (singleCert == null && exc.Message.Contains("NotFound"))
                        {
                            this.Dispatcher.BeginInvoke
                            (System.Windows.Threading.DispatcherPriority.Normal, new System.Threading.ThreadStart(delegate
                            {
                                MessagePage pg = new MessagePage() { imError = { Visibility = System.Windows.Visibility.Hidden }, imOk = { Visibility = System.Windows.Visibility.Visible } };
                                pg.ErrorText.Text = "Запит знаходиться в обробці. Для завершення перевидачі сертифіката скористайтесь пунктом меню 'Робота з запитами'.";
                                pg.ShowDialog();
                            }));
                            Pkcs10Request notCompleteReq = KeyManager.InsertCARequestIdAndSerial(req, reqId, allCerts[index].Cer.getSerialAsText());
                            ((TokenKeyManager)keyMngr).SetCertificate(new Certificate(notCompleteReq.getEncodedAsCert()));
                            nonAutomaticReissue = true;
                        }
                        else if (singleCert == null)
                        {
                            // Any other token-side fetch failure stops with the
                            // server-not-responding message and stores nothing.
                            this.Dispatcher.BeginInvoke
                            (System.Windows.Threading.DispatcherPriority.Normal, new System.Threading.ThreadStart(delegate
                            {
                                MessagePage pg = new MessagePage();
                                pg.ErrorText.Text = "Сервер ЦСК не відповідає. Перевірте файл конфігурації, повторіть запит, у разі невдачі - зв'яжіться з адміністратором ЦСК";
                                pg.ShowDialog();
                            }));
                            btnSendRequest.IsEnabled = true;
                            return;
                        }
                    }
                    if (!nonAutomaticReissue)
                    {
                        if (reqClient != null)
                        {
                            ((TokenKeyManager)keyMngr).SetCertificate(new Certificate(singleCert.EncodedCertificate));
                        }
                        else
                        {
                            this.Dispatcher.BeginInvoke
                            (System.Windows.Threading.DispatcherPriority.Normal, new System.Threading.ThreadStart(delegate
                            {
                                MessagePage pg = new MessagePage();
                                pg.ErrorText.Text = "Сертифікат не знайдено в ЦСК";
                                pg.ShowDialog();
                            }));
                            btnSendRequest.IsEnabled = true;
                            return;
                        }
                    }
                }

                // Once the new certificate is stored, the old one is deleted the same way
                // btnDel_Click deletes, but without confirmation. allCerts[index] still refers to
                // the old entry because no refresh has happened yet.
                if (!nonAutomaticReissue)
                {
                    // old key removal
                    try
                    {
                        DnCertificateContainer certContFind = allCerts[index];

                        if (!certContFind.IsOnToken)
                        {
                            PfxKeyManager mngr = null;
                            try
                            {
                                mngr = new PfxKeyManager(certContFind.Container, false);
                            }
                            catch (Exception)
                            {
                                MessagePage pg = new MessagePage();
                                pg.ErrorText.Text = "Помилка роботи з контейнером. Можливо файл пошкоджено.";
                                pg.ShowDialog();
                                btnSendRequest.IsEnabled = true;
                                return;
                            }
                            Certificate certV = certContFind.Cer;
                            mngr.DelCertificate(certV);
                        }
                        else
                        {
                            TokenKeyManager tokenkeyMngr = new TokenKeyManager(certContFind.Container);
                            Certificate certV = certContFind.Cer;
                            tokenkeyMngr.DelCertificate(certV);
                        }
                    }
                    catch (CryptoModuleException ex)
                    {
                        // A cancellation during deletion returns silently, without re-enabling
                        // send and without a refresh.
                        if (ex.ErrorId == (int)ErrorCodes.ERR_CANCELED_BY_USER)
                        {
                            return;
                        }
                        this.Dispatcher.BeginInvoke
                        (System.Windows.Threading.DispatcherPriority.Normal, new System.Threading.ThreadStart(delegate
                        {
                            MessagePage pg = new MessagePage();
                            pg.ErrorText.Text = CryptoModuleException.DisplayErrorMessage(ex.Message);
                            pg.ShowDialog();
                        }));
                        return;
                    }
                    catch (Exception)
                    {
                        // Any other deletion error is reported as certificate not found.
                        this.Dispatcher.BeginInvoke
                        (System.Windows.Threading.DispatcherPriority.Normal, new System.Threading.ThreadStart(delegate
                        {
                            MessagePage pg = new MessagePage();
                            pg.ErrorText.Text = "Сертифікат не знайдено.";
                            pg.ShowDialog();
                        }));
                        btnSendRequest.IsEnabled = true;
                        return;
                    }

                    // The same usage mapping as the other handlers, so the refreshed list keeps
                    // the current filter.
                    uint usageCert = 0;
                    if (this.cbCertUsage.SelectedIndex == 0)
                    {
                        // Sign
                        usageCert = 1;
                    }
                    else
                    {
                        // Encipherment or KeyAgreement
                        usageCert = 2;
                    }

                    // Selecting the last combo item relies on the PFX-then-token order that
                    // RefreshCerts builds.
                    this.RefreshCerts(usageCert);
                    // autoselect new cert
                    cbKey.SelectedIndex = cbKey.Items.Count - 1;

                    // The success dialog is followed by a return, so an automatic reissue adds no
                    // log record and leaves the controls unlocked.
                    this.Dispatcher.BeginInvoke
                    (System.Windows.Threading.DispatcherPriority.Normal, new System.Threading.ThreadStart(delegate
                    {
                        MessagePage pg = new MessagePage()
                        {
                            Title = "Успіх",
                            imError = { Visibility = System.Windows.Visibility.Hidden },
                            imOk = { Visibility = System.Windows.Visibility.Visible }
                        };
                        pg.ErrorText.Text = "Запит успішно надіслано. Сертифікат перевидано.";
                        pg.ShowDialog();
                    }));
                    return;
                }
            }

            // Revoke, block and unblock come here. A pending reissue has rbReIssue checked, so it
            // skips this block and goes straight to logging.
            if (!this.rbReIssue.IsChecked.Value)
            {
                if (allCerts[index].IsOnToken)
                {
                    // The token manager is addressed by the container name; the PFX manager is
                    // opened from the container with false.
                    keyMngr = new TokenKeyManager(container);
                }
                else
                {
                    try
                    {
                        keyMngr = new PfxKeyManager(allCerts[index].Container, false);
                    }
                    catch (Exception)
                    {
                        MessagePage pg = new MessagePage();
                        pg.ErrorText.Text = "Помилка роботи з контейнером. Можливо файл пошкоджено.";
                        pg.ShowDialog();
                        return;

                    }
                }
                // A fresh client and model are used for the status-change request.
                reqClient = new RequestClient(MainWindow.baseUri);
                reqClient.Proxy = ((MainWindow)App.Current.MainWindow).stGlobal.Config.GetSettingProxy();
                reqModel = new RequestModel();

                try
                {
                    nowTime = DateTime.UtcNow;
                    // Builds the signed status-change request from the certificate, the reason
                    // code, the UTC time and the container.
                    reqModel.EncodedRequest = keyMngr.GenerateCertChangeStatusRequest(cert, reasonRevokeCode, nowTime, container);
                }
                catch (CryptoModuleException ex)
                {
                    // A cancellation by the user ends silently. Send stays enabled because this
                    // path never disabled it.
                    if (ex.ErrorId != (int)ErrorCodes.ERR_CANCELED_BY_USER) {
                        this.Dispatcher.BeginInvoke
                        (System.Windows.Threading.DispatcherPriority.Normal, new System.Threading.ThreadStart(delegate
                        {
                            MessagePage pg = new MessagePage();
                            pg.ErrorText.Text = CryptoModuleException.DisplayErrorMessage(ex.Message);
                            pg.ShowDialog();
                        }));
                    }
                    return;
                }

                try
                {
                    // The returned id is what the log entry and the info label show.
                    reqId = reqClient.CreateRevocationRequest(reqModel);
                }
                catch (Exception)
                {
                    this.Dispatcher.BeginInvoke
                    (System.Windows.Threading.DispatcherPriority.Normal, new System.Threading.ThreadStart(delegate
                    {
                        MessagePage pg = new MessagePage();
                        pg.ErrorText.Text = "Помилка автоматичної обробки запиту. Зверніться до адміністратора ЦСК.";
                        pg.ShowDialog();
                    }));
                    return;
                }
                
                // Success only means the CA accepted the request; the controls are then locked
                // until a check finds it completed.
                this.Dispatcher.BeginInvoke
                (System.Windows.Threading.DispatcherPriority.Normal, new System.Threading.ThreadStart(delegate
                {
                    MessagePage pg = new MessagePage() {
                        Title = "Успіх",
                        imError = { Visibility = System.Windows.Visibility.Hidden },
                        imOk = { Visibility = System.Windows.Visibility.Visible } };
                    pg.ErrorText.Text = "Запит успішно надіслано.";
                    pg.ShowDialog();
                }));
            }

            // Logs the local time in HH:mm:ss dd.MM.yy format, the Dn, the request id and the
            // reason text from casting the code to CRLRequestReason. The last argument starts
            // empty.
            records.Add(new RequestLogRecord(nowTime.ToLocalTime().ToString("HH:mm:ss dd.MM.yy"), cbKey.Text, reqId, KeyManager.ReasonCodeToStr((CRLRequestReason)reasonRevokeCode), ""));
            // Uses the same format as the check handler, so only the request id and the reason
            // text appear.
            this.lInfoRequest.Content = String.Format("Надіслано запит #{1} на {2}.", cbKey.Text, reqId, KeyManager.ReasonCodeToStr((CRLRequestReason)reasonRevokeCode));
            this.lInfoRequest.Visibility = System.Windows.Visibility.Visible;
            this.lNeedCheck.Visibility = System.Windows.Visibility.Visible;
            // Locks every request option and send until btnCheckSt_Click sees the logged request
            // completed.
            this.rbBlock.IsEnabled = false;
            this.rbReIssue.IsEnabled = false;
            this.rbRevoke.IsEnabled = false;
            this.lCause.IsEnabled = false;
            this.cbCause.IsEnabled = false;
            this.rbUnblock.IsEnabled = false;
            this.btnSendRequest.IsEnabled = false;

            // The status is queried again only to report a lookup failure; the result is not
            // applied to the controls.
            if (CertPage.GetCertificateStatus(cert) == null)
            {
                this.Dispatcher.BeginInvoke
                (System.Windows.Threading.DispatcherPriority.Normal, new System.Threading.ThreadStart(delegate
                {
                    MessagePage pg = new MessagePage();
                    pg.ErrorText.Text = "Не вдалось перевірити статус сертифіката.";
                    pg.ShowDialog();
                }));
            }
        }

        /// <summary>
        /// Clears the text selection inside the editable combo after it closes, so the chosen Dn is
        /// not left highlighted. This requires cbKey's template to contain a TextBox.
        /// </summary>
        private void cbKey_DropDownClosed(object sender, EventArgs e)
        {
            TextBox textBox = (TextBox)GetDescendantByType(cbKey, typeof(TextBox));
            textBox.SelectionStart = 0;
            textBox.SelectionLength = 0;
        }

        /// <summary>
        /// Depth-first search of the visual tree for the first element whose runtime type equals
        /// type exactly; subclasses do not match. ApplyTemplate is called first so that templated
        /// children exist before they are counted. The result is null when nothing matches.
        /// </summary>
        private static Visual GetDescendantByType(Visual element, Type type)
        {
            if (element == null) return null;
            if (element.GetType() == type) return element;
            Visual foundElement = null;
            if (element is FrameworkElement)
            {
                (element as FrameworkElement).ApplyTemplate();
            }
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
            {
                Visual visual = VisualTreeHelper.GetChild(element, i) as Visual;
                foundElement = GetDescendantByType(visual, type);
                if (foundElement != null)
                    break;
            }
            return foundElement;
        }

        /// <summary>
        /// Unchecking revoke disables the cause controls. The chosen cause index stays until
        /// rbRevoke_Checked resets it to 0.
        /// </summary>
        private void rbRevoke_Unchecked(object sender, RoutedEventArgs e)
        {
            this.lCause.IsEnabled = false;
            this.cbCause.IsEnabled = false;
        }

        /// <summary>
        /// Changing the usage filter reloads the list: index 0 gives usage 1 and any other index
        /// gives 2.
        /// </summary>
        private void CbCertUsage_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            uint certUsage = 0;
            if (cbCertUsage.SelectedIndex == 0)
            {
                // Sign
                certUsage = 1;
            }
            else
            {
                // Encipherment or KeyAgreement
                certUsage = 2;
            }
            RefreshCerts(certUsage);
        }
    }
}
