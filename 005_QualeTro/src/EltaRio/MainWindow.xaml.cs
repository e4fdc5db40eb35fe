/*
 * Loads the settings when the main window is created, builds the Web API base address from them,
 * creates each work page once and shows the start page in the frame. Other pages reach the
 * settings and page instances through Application.Current.MainWindow, and every page shares the
 * two static certificate folders. UpdateIntermediateStore uses baseUri and the loaded proxy
 * settings, so it needs the constructor to have finished.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using BridaVia;
using CAWebApi.Client;
using CAWebApi.Model.Enum;

namespace EltaRio
{
    /// <summary>  Главное окно: настройки, страницы программы и их общие каталоги  </summary>
    public partial class MainWindow : Window
    {
        public SettingsWork stGlobal = new SettingsWork();

        public Page currentpage;
        public InfoPage infopage;
        public GenerationPage genpage;
        public RequestPage reqpage;
        public CertPage certpage;
        public SignPage signpage;
        public CheckPage checkpage;
        public EncryptPage encryptpage;
        public DecryptPage decryptpage;
        public SettingPage settingpage;

        /// <summary>  Адрес Web API ЦСК (http://WebApiHost:WebApiPort)  </summary>
        public static Uri baseUri;

        /// <summary>  Промежуточные сертификаты, загружаемые пользователем и из ЦСК  </summary>
        public static string IntermediateDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Avtor", "QualeTro", "IntermediateCertificates") + Path.DirectorySeparatorChar;

        /// <summary>  Доверенные корневые сертификаты, поставляемые с программой  </summary>
        public static string TrustedDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TrustedCertificates") + Path.DirectorySeparatorChar;

        public MainWindow()
        {
            InitializeComponent();
            // If loading fails, the application shuts down and the constructor returns before
            // baseUri and the pages are set, so nothing below runs with an unloaded config.
            if (!stGlobal.LoadConfig())
            {
                MessagePage.Show("Помилка при завантаженні налаштувань. Программа буде завершена.", null);
                Application.Current.Shutdown();
                return;
            }
            baseUri = new Uri("http://" + stGlobal.Config.WebApiHost + ":" + stGlobal.Config.WebApiPort);

            // Each page is created once and reused, so switching between pages keeps what was
            // entered on each one.
            infopage = new InfoPage();
            genpage = new GenerationPage();
            reqpage = new RequestPage();
            certpage = new CertPage();
            signpage = new SignPage();
            checkpage = new CheckPage();
            encryptpage = new EncryptPage();
            decryptpage = new DecryptPage();
            settingpage = new SettingPage();
            currentpage = new MainPage();
            frame.Navigate(currentpage);
        }

        /// <summary>
        ///     Берет у ЦСК его сертификат и, если он издатель cert, кладет его в промежуточные.
        /// </summary>
        /// <returns>true, если добавлен новый сертификат издателя</returns>
        public static bool UpdateIntermediateStore(Certificate cert)
        {
            try
            {
                var client = new InfoClient(baseUri) { Proxy = ((MainWindow)Application.Current.MainWindow).stGlobal.Config.GetSettingProxy() };
                // A public key algorithm OID starting with 1.2.804 selects the Dstu root of the
                // CA; any other OID selects the Rsa root.
                var alg = cert.getPublicKeyAlgOid().StartsWith("1.2.804") ? AlgorithmType.Dstu : AlgorithmType.Rsa;
                var caCert = new Certificate(client.GetCaCertificate(CaCertificateType.Root, alg));
                if (!caCert.isSignerOf(cert))
                    return false;
                // The file is named by the CA serial plus .cer, so a CA certificate already saved
                // under that serial is not written again and the method returns false.
                string fileName = IntermediateDir + caCert.getSerialAsText() + ".cer";
                if (File.Exists(fileName))
                    return false;
                Directory.CreateDirectory(IntermediateDir);
                File.WriteAllBytes(fileName, caCert.getEncoded());
                return true;
            }
            catch (Exception)
            {
                // Network, parsing and file errors all end here as false, the same result as when
                // nothing new was added.
                return false;
            }
        }
    }
}
