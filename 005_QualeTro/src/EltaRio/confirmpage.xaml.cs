/*
 * A modal confirmation window owned by and centered on the main window, whose button sets
 * DialogResult to true. The same file also holds CryptoModuleException, which stores an ErrorCodes
 * value as ErrorId and uses the enum member's name as its message. DisplayErrorMessage turns such
 * a name into Ukrainian text for display.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace EltaRio
{
    /// <summary>
    /// Interaction logic for confirmpage.xaml
    /// </summary>
    public partial class ConfirmPage : Window
    {
        public ConfirmPage()
        {
            InitializeComponent();
            // The owner is set in the constructor so that CenterOwner can position the window. The
            // main window must already exist when this runs.
            this.Owner = (MainWindow)Application.Current.MainWindow;
            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }


        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult makes ShowDialog return true. Closing the window any other way
            // leaves the result false.
            this.DialogResult = true;
            this.Close();
        }
    }
    public class CryptoModuleException : Exception
    {
        public int ErrorId { get; set; }

        public string DetailedMessage { get; set; }

        public CryptoModuleException(ErrorCodes code) : base(ErrorIdToMessage((int)code))
        {
            this.ErrorId = (int)code;
        }

        public CryptoModuleException(ErrorCodes code, Exception ex) : base(ErrorIdToMessage((int)code), ex)
        {
            this.ErrorId = (int)code;

            // Only key-generation errors keep the inner exception's message as DetailedMessage.
            // For all other codes it stays null.
            if (code == ErrorCodes.ERR_GEN_KEY)
            {
                this.DetailedMessage = ex.Message;
            }
        }

        public static string ErrorIdToMessage(int id)
        {
            // Enum.GetName returns null for a value with no name, and the base Exception then
            // falls back to its default message.
            return Enum.GetName(typeof(ErrorCodes), (ErrorCodes)id);
        }

        public static string DisplayErrorMessage(string enumErrorCodesStr)
        {
            switch (enumErrorCodesStr)
            {
                case "ERR_BAD_PKCS11DLL": return "Помилка завантаження бібліотеки PKCS#11";
                case "ERR_SLOT_NOT_FOUND": return "Відповідний слот НКІ не знайдено";
                case "ERR_WRONG_SIGNKEY_LENGTH": return "Не допустима довжина ключа підпису";
                case "ERR_WRONG_ENCKEY_LENGTH": return "Не допустима довжина ключа шифрування";
                case "ERR_WRONG_KEY_LENGTH": return "Не допустима довжина ключа";
                case "ERR_KEY_BY_CERT_NOT_FOUND": return "Не знайдено відповідний сертифікату ключ";
                case "ERR_CANCELED_BY_USER": return "Скасовано користувачем";
                case "ERR_BAD_ARG": return "Невірні вхідні аргументи";
                case "ERR_BAD_PFX_FILE": return "Некорректний файл pfx-контейнера";
                case "ERR_TOKEN_MEMORY": return "Недостатньо пам'яті на носії для виконання операції";
                case "ERR_GEN_KEY": return "Помилка генерації ключа";
                case "ERR_TOKEN_DISCONNECTED": return "Носій відсутній. Оновіть список носіїв";
                case "ERR_WRONG_TSP_URL": return "Некоректна адреса серверу позначок часу";
                case "ERR_USAGE_KEY": return "Ключ має інше призначення";
                case "DEVICE_REMOVED": return "Носій видалено";
                case "DEVICE_ERROR": return "Помилка при роботі з носієм";
                // Names with no case are returned unchanged, so any ErrorIdToMessage result can be
                // passed straight in.
                default: return enumErrorCodesStr;
            }
        }
    }
}
