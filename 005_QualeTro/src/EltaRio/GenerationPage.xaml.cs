/*
 * Collects user data from the form for the chosen user type and generates a signing key, and
 * optionally an encryption key, into a new pfx file or onto a token. It then sends a request for
 * each key to the CA server. For each request, SendRequest first attaches the request's
 * certificate to the key so the request can be signed, posts it, and then stores a certificate
 * carrying the CA request number and user type. Templates and tokens load when the page is shown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BridaVia;
using CAWebApi.Client;
using CAWebApi.Model;

namespace EltaRio
{
    /// <summary>
    ///     Генерация ключей: данные пользователя по его типу, ключи в pfx-файле или на носителе,
    ///     запросы в ЦСК; сертификат запроса остается при ключе, там его находит страница запросов.
    /// </summary>
    public partial class GenerationPage : Page
    {
        /// <summary>
        /// Filled from the visible form by saveDataFromForm before getUserData builds the field
        /// dictionary.
        /// </summary>
        private readonly UserDataContainer userData = new UserDataContainer();

        public GenerationPage()
        {
            InitializeComponent();
            // Each combo box under spForms gets a new ViewModel's CmbContent and starts at its
            // first item.
            foreach (ComboBox cb in UserDataContainer.VisualHelper.FindVisualChildren<ComboBox>(spForms))
            {
                cb.ItemsSource = new ViewModel().CmbContent;
                cb.SelectedIndex = 0;
            }
            cbUserType.SelectedIndex = 0;
            Loaded += Page_Loaded;
        }

        /// <summary>  Формы в порядке UserEnum: PhisAsLegal, FOP, Legal, Phis  </summary>
        private Grid[] Forms
        {
            // The index must match cbUserType's item order, because btnGen_Click casts index + 1
            // to UserEnum.
            get { return new[] { grPhisLeg, grFOP, grLeg, grPhis }; }
        }

        private static MainWindow Main
        {
            get { return (MainWindow)Application.Current.MainWindow; }
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            tStatus.Text = "";
            try
            {
                // Only templates marked VisibleForWeb are offered, by name. Any failure reaching
                // the server leaves the list unset and shows the status message.
                var client = new InfoClient(MainWindow.baseUri) { Proxy = Main.stGlobal.Config.GetSettingProxy() };
                cbTemplate.ItemsSource = client.GetTemplates().Where(t => t.VisibleForWeb).Select(t => t.Name).ToList();
                cbTemplate.SelectedIndex = 0;
            }
            catch (Exception)
            {
                tStatus.Text = "Сервер ЦСК не відповідає. Перевірте файл конфігурації.";
            }
            try
            {
                // A crypto module failure leaves no token choices. Other exceptions are not caught
                // here.
                cbToken.ItemsSource = TokenKeyManager.GetTokenList();
                cbToken.SelectedIndex = 0;
            }
            catch (CryptoModuleException)
            {
                cbToken.ItemsSource = null;
            }
        }

        private void cbUserType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Shows only the form whose index equals the selected user type and collapses the
            // rest, so index -1 collapses all of them.
            for (int i = 0; i < Forms.Length; i++)
            {
                Forms[i].Visibility = i == cbUserType.SelectedIndex ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void btnGen_Click(object sender, RoutedEventArgs e)
        {
            int index = cbUserType.SelectedIndex;
            // The index plus one, with the Kyiv region flag OR-ed in. For example, index 2 (the
            // Legal form) becomes (UserEnum)3 | REGION_KYIV.
            UserEnum userType = (UserEnum)(index + 1) | UserEnum.REGION_KYIV;
            userData.saveDataFromForm(Forms[index]);
            Dictionary<string, string> data = userData.getUserData(userType);
            // A non-null result is the tag of an invalid field. Focus moves to that control and
            // nothing is generated.
            string wrongTag = userData.CheckUserDataValidity(data, userType);
            if (wrongTag != null)
            {
                userData.focusOnTaggedControl(Forms[index], wrongTag);
                return;
            }
            if (cbTemplate.SelectedItem == null)
            {
                MessagePage.Show("Не вибрано шаблон сертифіката.", Main);
                return;
            }

            // When unchecked, a new pfx file is created. When checked, the key goes to the token
            // chosen in cbToken.
            bool toDev = chToToken.IsChecked == true;
            Settings config = Main.stGlobal.Config;
            KeyManager manager = null;
            Cursor = Cursors.Wait;
            try
            {
                string label;
                if (toDev)
                {
                    label = (string)cbToken.SelectedItem;
                    manager = new TokenKeyManager(label);
                }
                else
                {
                    // The file name comes from the local time in yyyyMMdd_HHmmss form. This label
                    // is the path later passed to SignRequest.
                    label = Path.Combine(SettingPage.GetPfxDirPath(), DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".pfx");
                    manager = new PfxKeyManager(label, true);
                }
                // The signing request is always sent. The encryption request follows only when
                // ReqSecondCert is set, and the ids are joined, for example "41, 42".
                string ids = SendRequest(manager, manager.GenerateSignKey(config.SignKeyLength, null, data, toDev), label, userType).ToString();
                if (config.ReqSecondCert)
                {
                    ids += ", " + SendRequest(manager, manager.GenerateEncKey(config.EncKeyLength, null, data, toDev), label, userType);
                }
                new MessagePage
                {
                    Title = "Успіх",
                    imError = { Visibility = Visibility.Collapsed },
                    imOk = { Visibility = Visibility.Visible },
                    ErrorText = { Text = "Ключі згенеровано, запити № " + ids + " надіслано до ЦСК. Сертифікати можна отримати на сторінці запитів." }
                }.ShowDialog();
            }
            catch (CryptoModuleException ex)
            {
                // User cancellation, including a null signature in SendRequest, ends silently.
                // Other module errors are shown.
                if (ex.ErrorId != (int)ErrorCodes.ERR_CANCELED_BY_USER)
                    MessagePage.Show(CryptoModuleException.DisplayErrorMessage(ex.Message), Main);
            }
            catch (Exception)
            {
                // Any other failure, server errors included, is reported as the server not
                // responding.
                MessagePage.Show("Сервер ЦСК не відповідає. Перевірте файл конфігурації, повторіть запит, у разі невдачі - зв'яжіться з адміністратором ЦСК", Main);
            }
            finally
            {
                Cursor = Cursors.Arrow;
            }
        }

        /// <summary>
        ///     Сертификат запроса - к ключу (им подписывается запрос; pfx-файл еще не пишется), подписанный
        ///     запрос - в ЦСК, затем сертификат запроса с номером запроса в ЦСК и типом пользователя
        ///     (его находит страница запросов).
        /// </summary>
        private int SendRequest(KeyManager manager, Pkcs10Request request, string label, UserEnum userType)
        {
            // For a pfx manager the certificate is attached in memory only, so nothing is written
            // before signing. Other managers store it through SetCertificate.
            var pfx = manager as PfxKeyManager;
            if (pfx != null)
                pfx.SetCertificateDirect(new Certificate(request.getEncodedAsCert()));
            else
                manager.SetCertificate(new Certificate(request.getEncodedAsCert()));
            // A null signature is treated as the user cancelling.
            byte[] signedRequest = manager.SignRequest(request, label);
            if (signedRequest == null)
                throw new CryptoModuleException(ErrorCodes.ERR_CANCELED_BY_USER);

            var client = new RequestClient(MainWindow.baseUri) { Proxy = Main.stGlobal.Config.GetSettingProxy() };
            int requestId = client.CreatePendingRequest(new PendingRequestModel
            {
                EncodedRequest = signedRequest,
                TemplateName = (string)cbTemplate.SelectedItem
            });

            // Only the ENTITY_BITS part of the type is stored, so the region flag is dropped. On a
            // pfx manager, SetCertificate also writes the file here.
            request = KeyManager.InsertCARequestIdAndUserType(request, requestId, (int)(userType & UserEnum.ENTITY_BITS));
            manager.SetCertificate(new Certificate(request.getEncodedAsCert()));
            return requestId;
        }

        private void InfoClick(object sender, RoutedEventArgs e)
        {
            Main.currentpage = this;
            Main.frame.Content = Main.infopage;
        }

        /// <summary>
        /// These handlers only swap the frame content to a page held by the main window. Unlike
        /// InfoClick, they leave currentpage unchanged.
        /// </summary>
        private void Button_ClickReq(object sender, RoutedEventArgs e)
        {
            Main.frame.Content = Main.reqpage;
        }

        private void Button_ClickCert(object sender, RoutedEventArgs e)
        {
            Main.frame.Content = Main.certpage;
        }

        private void Button_ClickSign(object sender, RoutedEventArgs e)
        {
            Main.frame.Content = Main.signpage;
        }

        private void Button_ClickCheck(object sender, RoutedEventArgs e)
        {
            Main.frame.Content = Main.checkpage;
        }

        private void Button_ClickEncrypt(object sender, RoutedEventArgs e)
        {
            Main.frame.Content = Main.encryptpage;
        }

        private void Button_ClickDecrypt(object sender, RoutedEventArgs e)
        {
            Main.frame.Content = Main.decryptpage;
        }

        private void Button_ClickSettings(object sender, RoutedEventArgs e)
        {
            Main.frame.Content = Main.settingpage;
        }
    }
}
