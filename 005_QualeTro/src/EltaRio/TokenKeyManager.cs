/*
 * Works with hardware tokens through a PKCS#11 key store. It finds a slot by matching a name
 * against slot descriptions, lists connected tokens and their certificates, generates keys, and
 * writes or deletes certificates on a token. Setting and deleting a certificate both go through
 * LoginF, which asks for a PIN only when the slot is not already logged in and prompts again after
 * a wrong PIN while tries remain. Many key-store failures are turned into CryptoModuleException
 * with an ErrorCodes value. The two static methods open their own key store, so they need no
 * instance and no selected slot.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using BridaVia;
using BridaVia.KeyStores;
using BridaVia.PrivateKeys;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace EltaRio
{
    /// <summary>
    ///     Основной класс, содержит обработку методов, связанных с аппаратными курьерами.
    /// </summary>
    public class TokenKeyManager : KeyManager
    {
        /// <summary>
        ///     Конструктор класса, устанавливает метод хранения KeyStore и информацию об используемом курьере.
        /// </summary>
        /// <param name="slotName">Название курьера, с которым работает приложение.</param>
        public TokenKeyManager(string slotName)
            : base(slotName)
        {
            // -1 means no slot has been found yet, and it stays -1 only if no description matched,
            // which leads to the disconnected-token exception below.
            SelectedSlot = -1;

            KStore = CreateKeyStore();

            /*Перебирает количество подключенных курьеров, находит нужный лот в зависимости от 
             * переданного в конструкторе названия курьера.*/
            foreach (var slot in KStore.enumSlots(false))
            {
                // This is a substring test on the raw description, so the first enumerated slot
                // whose description contains SlotName is chosen and later matches are ignored.
                if (KStore.getSlotInfo(slot).description.Contains(SlotName)){SelectedSlot = slot; break;}
            }

            //Бросает исключение, если курьер не найден.
            if(SelectedSlot == -1)
                throw new CryptoModuleException(ErrorCodes.ERR_TOKEN_DISCONNECTED);
        }
        
        /// <summary>
        ///     Конструктор класса для получения количества подключённых курьеров.
        /// </summary>
        public TokenKeyManager()
            : base("")
        {
            // Unlike the named constructor, this one opens the key store without choosing a slot
            // or checking that any token is connected.
            KStore = CreateKeyStore();
        }

        /// <summary>
        ///     Метод, получающий список подключённых курьеров.
        /// </summary>
        /// <returns>Список подключённых курьеров (<seealso cref="List{T}"/>).</returns>
        public static List<string> GetTokenList()
        {
            var list = new List<string>();
            KeyStorePKCS11 kStore = null;
            try
            {
                // Any failure to open the key store, whatever its type, is reported as
                // ERR_BAD_PKCS11DLL, and the original exception is not attached.
                kStore = CreateKeyStore();
            }
            catch (Exception)
            {
                throw new CryptoModuleException(ErrorCodes.ERR_BAD_PKCS11DLL);
            }
           
            foreach (var slot in kStore.enumSlots(false))
            {
                var info = kStore.getSlotInfo(slot);
                // Trailing NUL characters are removed, so "Token A\0\0" is returned as "Token A".
                // The constructor's Contains test on untrimmed descriptions still finds such a
                // trimmed name.
                list.Add(info.description.TrimEnd('\0'));
            }
            return list;
        }
        /// <summary>
        ///     Метод получения UID выбранного устройства.
        /// </summary>
        /// <returns>Serial выбранного устройства.</returns>
        public override string GetCurrentUID()
        {
            // Reads the serial of the slot chosen in the named constructor from fresh slot info on
            // each call.
            return KStore.getSlotInfo(SelectedSlot).serial;
        }

        /// <summary>
        /// Метод, обрабатывающий исключения инициализации DSTU-контейнера, который хранится в курьере.
        /// </summary>
        /// <param name="slot">Выбранный лот (слот).</param>
        /// <param name="labelToShow">Название слота.</param>
        /// <param name="toEnc">Создание контейнера для шифрования (TRUE)/подписи (FALSE).</param>
        /// <param name="keyLength">Размер генерируемого ключа.</param>
        /// <returns>Сгенерированный закрытый ключ.</returns>
        protected override PrivateKey GenKey(int slot, string labelToShow, bool toEnc, int keyLength, byte[] keyParams)
        {
            try
            {
                // Generation itself is left to the base class, and only its failures are
                // translated. A user cancel stays ERR_CANCELED_BY_USER, and other module errors
                // become ERR_GEN_KEY with the original attached as the inner exception.
                return base.GenKey(slot, labelToShow, toEnc, keyLength, keyParams);
            }
            catch(CryptoModuleException e)
            {               
                if (e.ErrorId == (int)ErrorCodes.ERR_CANCELED_BY_USER)
                    throw new CryptoModuleException(ErrorCodes.ERR_CANCELED_BY_USER, e);
                throw new CryptoModuleException(ErrorCodes.ERR_GEN_KEY, e);
            }
            catch (KeyStorePkcs11Exception e)
            {
                // An inner message of exactly "DEVICE_MEMORY" is reported as ERR_TOKEN_MEMORY, the
                // same as KeyStoreNoMemoryException below. This test reads InnerException.Message,
                // so it relies on the exception carrying an inner exception.
                if(e.InnerException.Message == "DEVICE_MEMORY")
                    throw new CryptoModuleException(ErrorCodes.ERR_TOKEN_MEMORY);
                throw new CryptoModuleException(ErrorCodes.ERR_GEN_KEY, e);
            }
            catch(KeyStoreNoMemoryException)
            {
                throw new CryptoModuleException(ErrorCodes.ERR_TOKEN_MEMORY);
            }
            catch (Exception e)
            {
                throw new CryptoModuleException(ErrorCodes.ERR_GEN_KEY, e);
            }
        }

        /// <summary>
        ///     Метод, обрабатывающий установку сертификата в аппаратный курьер.
        /// </summary>
        /// <param name="certificate">Сеертификат, который необходимо установить (<seealso cref="Certificate"/>).</param>
        public override bool SetCertificate(Certificate certificate)
        {
            int slot;
            try
            {
                // The slot comes from the certificate, not from SelectedSlot, so any connected
                // token holding the matching key is used. If none is found, the error becomes
                // ERR_KEY_BY_CERT_NOT_FOUND.
                slot = KStore.findSlot(certificate);
            }
            catch (KeyStoreNotFoundException)
            {
                throw new CryptoModuleException(ErrorCodes.ERR_KEY_BY_CERT_NOT_FOUND);
            }
            var SlotName = "";
            try
            {
                // The description only labels the PIN prompt, so a failed read leaves the label
                // empty instead of stopping the operation.
                SlotName = KStore.getSlotInfo(slot).description;
            }
            catch (Exception) { }

            // Returns false when login fails, for example on a locked token, a library error or no
            // tries left. A cancelled prompt throws ERR_CANCELED_BY_USER from LoginF, and that
            // exception is not caught here.
            if (!LoginF(slot,SlotName, "Занесення сертифіката", "")) return false;
            // While the session is logged in, the private key that matches the certificate is
            // looked up and the certificate is written against it, and only then is the slot
            // logged out.
            PrivateKey key = KStore.getPrivateKey(slot, certificate);
            KStore.setCertificate(slot, key, certificate);
            KStore.logout(slot);
            return true;
        }

        /// <summary>
        ///     Метод, обрабатывающий удаление сертификата со курьера.
        /// </summary>
        /// <param name="certificate">Сертификат, который необходимо удалить (<seealso cref="Certificate"/>).</param>
        public override bool DelCertificate(Certificate certificate)
        {
            int slot;
            try
            {
                slot = KStore.findSlot(certificate);
            }
            catch (KeyStoreNotFoundException)
            {
                throw new CryptoModuleException(ErrorCodes.ERR_KEY_BY_CERT_NOT_FOUND);
            }
            var SlotName = "";
            try
            {
                SlotName = KStore.getSlotInfo(slot).description;
            }
            catch (Exception) { }
            try
            {
                if (!LoginF(slot, SlotName, "Видалення сертифіката", "")) 
                    return false;
            }
            catch(CryptoModuleException e)
            {                
                    if (e.ErrorId == (int)ErrorCodes.ERR_CANCELED_BY_USER)
                        return true;
                   throw e;
            }
            PrivateKey key = KStore.getPrivateKey(slot, certificate);
            KStore.deleteKeyEntry(slot, key);
            KStore.logout(slot);
            return true;
        }

        /// <summary>
        ///     Метод, получающий список сертификатов.
        /// </summary>
        /// <param name="keyUsageFlags">Битовая маска, где указаны использования ключей.</param>
        /// <param name="algOidPrefix">Ид алгоритмов.</param>
        /// <returns>Список сертификатов</returns>
        public static List<DnCertificateContainer> GetCertificateList(uint keyUsageFlags, string algOidPrefix)
        {
            var list = new List<DnCertificateContainer>();
            KeyStorePKCS11 kStore = null;
            try
            {
                kStore = CreateKeyStore();
            }
            catch (Exception)
            {
                throw new CryptoModuleException(ErrorCodes.ERR_BAD_PKCS11DLL);
            }
            // Every connected slot is scanned, and each certificate gets a display string built
            // from its CN, a shortened serial and the slot description.
            foreach (var slot in kStore.enumSlots(false))
            {
                
                //получение списка сертификатов с курьера
                var certificates = kStore.getCertificates(slot, true, keyUsageFlags, algOidPrefix);
                foreach (var cert in certificates)
                {
                    string CN;
                    cert.getSubjectName("CN", out CN);
                    // For example, serial bytes 01 02 AB CD give "01-02-AB-CD", then "0102ABCD"
                    // once the dashes are removed, and Substring(4) drops the first two bytes to
                    // leave "ABCD". A serial shorter than two bytes makes Substring throw
                    // ArgumentOutOfRangeException.
                    string SN = BitConverter.ToString(cert.getSerial());
                    //обрезка серийного номера
                    SN = SN.Replace("-", "").Substring(4);
                    var SlotName = kStore.getSlotInfo(slot).description;
                    CN = CN + ", серійний номер: " + SN + ", носій: " + SlotName;
                    list.Add(new DnCertificateContainer(CN, cert, SlotName, true));
                }
            }
            return list;
        }       

        /// <summary>
        ///     Метод, обрабатывающий авторизацию разных пользователей.
        /// </summary>
        /// <param name="slot">Выбранный лот (слот).</param>
        /// <param name="labelToShow">Название слота.</param>
        /// <param name="whyLogin">Последующее действие, перед которым необходимо произвести авторизацию.</param>
        /// <param name="greeting">Приветствие пользователя.</param>
        /// <returns>TRUE, если авторизация прошла успешно.</returns>
        protected override bool LoginF(int slot, string labelToShow, string whyLogin, string greeting)
        {
            try
            {
                // A slot that is already logged in returns true with no prompt, so callers may
                // call this repeatedly. DsInvalidParamException from this check is reported as a
                // disconnected token.
                if (KStore.isLoggedIn(slot))
                    return true;
            }
            catch(DsInvalidParamException)
            {
                throw new CryptoModuleException(ErrorCodes.ERR_TOKEN_DISCONNECTED);
            }
            var info = KStore.getSlotInfo(slot);
            var mainWindow = (MainWindow)Application.Current.MainWindow;
            var pinPage = new PinPage();
            // Shows a modal PIN page over the main window, limited to the slot's
            // maxPasswordLength. Any result other than OK throws ERR_CANCELED_BY_USER instead of
            // returning false.
            var resultOfPinPage = pinPage.ShowD(info.maxPasswordLength, labelToShow, whyLogin, mainWindow, greeting);
            if (!resultOfPinPage.Equals(MessageBoxResult.OK))
            {
                throw new CryptoModuleException(ErrorCodes.ERR_CANCELED_BY_USER);
            }

            var pin = pinPage.GetPin();
            pinPage.Clear();
            // проба зайти з введеним паролем 
            try
            {
                // A successful login returns true. Each failure below shows a message and returns
                // false, except a wrong PIN, which may prompt again.
                KStore.login(slot, pin);
                return true;
            }
           
            catch (KeyStoreLockedException)
            {
                MessagePage.Show("Токен заблоковано.", Application.Current.MainWindow);
                return false;
            }
          
            catch (KeyStorePkcs11Exception ex)
            {
                if (ex.InnerException.Message == "USER_PIN_NOT_INITIALIZED")
                {
                    MessagePage.Show("Носій не проініціалізовано. Спочатку виконайте початкову ініціалізацію.", Application.Current.MainWindow);
                }
                else
                {
                    MessagePage.Show("Помилка роботи із носієм. Переконайтесь у його справності.", Application.Current.MainWindow);
                }
                return false;
            }
          
            catch (KeyStoreInvalidPasswordException)
            {
                // Only the bits that differ from 0x63C0 are kept. For example, 0x63C3 gives 3,
                // which is shown as the tries left and leads to a new prompt, and 0x63C0 gives 0,
                // which reports a blocked token. Any result other than 0 to 6 returns false with
                // no message. The cast holds because KStore comes from CreateKeyStore, which the
                // static methods assign to a KeyStorePKCS11.
                ulong slotError = ((KeyStorePKCS11)KStore).getSlotSession(slot).getSessionDeviceError() ^ 0x63C0;
                
                switch (slotError)
                {
                    case 0: //токен заблоковано, спроб більше не було
                        MessagePage.Show("Неправильний ПІН-код. Токен заблоковано.", Application.Current.MainWindow);
                        return false;
                    case 1:
                    case 2:
                    case 3:
                    case 4:
                    case 5:
                    case 6:                        
                        MessagePage.Show("Неправильний ПІН-код. Лишилось спроб: " + slotError, Application.Current.MainWindow);
                        // The recursion reruns the whole flow, including the isLoggedIn check and
                        // a fresh PIN page. It ends on success, on a cancel, or when no tries
                        // remain.
                        return LoginF(slot, labelToShow, whyLogin, greeting);
                    default:                        
                        return false;
                }
            }
            catch (Exception)
            {
                // Any other exception during login is shown as a generic error and returns false
                // instead of being rethrown.
                MessagePage.Show("Помилка при спробі авторизації носія.", Application.Current.MainWindow);
                return false;
            }
           
        }        
    }
}
