/*
 * Manages keys and certificates in PKCS#12 files. It opens an existing file or starts an empty
 * store, asks for the password when a change needs login, and writes the whole store back to its
 * path. SetCertificateDirect changes memory only, while SetCertificate and DelCertificate save at
 * once. GetCertificateList scans a directory and skips files that fail to open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using BridaVia;
using BridaVia.Algorithms;
using BridaVia.KeyStores;

namespace EltaRio
{
    /// <summary>
    ///     Ключи и сертификаты в pfx-файле (PKCS#12) рабочего каталога.
    /// </summary>
    public class PfxKeyManager : KeyManager
    {
        private readonly string pfxPath;
        /// <summary>
        /// When true, the file does not exist yet and the first password entered becomes the
        /// container's password.
        /// </summary>
        private readonly bool isNew;

        /// <summary>
        ///     Открывает pfx-файл или, если isNew, готовит новый (он будет записан SaveContainer).
        /// </summary>
        public PfxKeyManager(string pfxPath, bool isNew)
            : base(Path.GetFileName(pfxPath))
        {
            this.pfxPath = pfxPath;
            this.isNew = isNew;
            // Slot 0 is the only slot this manager addresses.
            SelectedSlot = 0;
            try
            {
                KStore = isNew ? new KeyStorePKCS12(new InternationalAlgFactory()) : new KeyStorePKCS12(pfxPath, new InternationalAlgFactory());
            }
            catch (Exception e)
            {
                // Any failure to read or parse the file surfaces as ERR_BAD_PFX_FILE, with the
                // original exception inside.
                throw new CryptoModuleException(ErrorCodes.ERR_BAD_PFX_FILE, e);
            }
        }

        /// <summary>
        ///     Сертификаты с ключами из pfx-файлов каталога dir.
        /// </summary>
        /// <param name="usage">Флаги назначения (Purpose), 0 - все.</param>
        public static List<DnCertificateContainer> GetCertificateList(string dir, uint usage, string algOidPrefix)
        {
            var list = new List<DnCertificateContainer>();
            foreach (string fileName in Directory.EnumerateFiles(dir, "*.pfx"))
            {
                Certificate[] certificates;
                try
                {
                    certificates = new KeyStorePKCS12(fileName, new InternationalAlgFactory()).getCertificates(0, true, usage, algOidPrefix);
                }
                catch (Exception)
                {
                    // A file that fails to open is skipped rather than ending the scan.
                    continue;
                }
                foreach (Certificate cert in certificates)
                {
                    string CN;
                    cert.getSubjectName("CN", out CN);
                    // The display text is the subject CN, serial and file name. If no CN is found,
                    // the text starts with an empty string.
                    CN = CN + ", серійний номер: " + cert.getSerialAsText() + ", файл: " + Path.GetFileName(fileName);
                    list.Add(new DnCertificateContainer(CN, cert, fileName, false));
                }
            }
            return list;
        }

        /// <summary>
        ///     Заносит сертификат к его ключу (без записи файла).
        /// </summary>
        public void SetCertificateDirect(Certificate cert)
        {
            // A cancelled prompt throws, while a wrong password returns here without attaching
            // anything.
            if (!LoginF(SelectedSlot, SlotName, "Занесення сертифіката", ""))
                return;
            BridaVia.PrivateKeys.PrivateKey key;
            try
            {
                // The key is found through the certificate. If none matches, the store's not-found
                // error becomes CheckPrivateKeyLinkFail.
                key = KStore.getPrivateKey(SelectedSlot, cert);
            }
            catch (KeyStoreNotFoundException)
            {
                throw new CryptoModuleException((ErrorCodes)ModuleError.CheckPrivateKeyLinkFail);
            }
            KStore.setCertificate(SelectedSlot, key, cert);
        }

        /// <summary>
        ///     Записывает контейнер в его pfx-файл.
        /// </summary>
        public void SaveContainer()
        {
            // The encoded store for slot 0 replaces the whole file.
            File.WriteAllBytes(pfxPath, KStore.getEncoded(SelectedSlot));
        }

        public override bool SetCertificate(Certificate cert)
        {
            if (!LoginF(SelectedSlot, SlotName, "Занесення сертифіката", ""))
                return false;
            SetCertificateDirect(cert);
            SaveContainer();
            return true;
        }

        public override bool DelCertificate(Certificate cert)
        {
            if (!LoginF(SelectedSlot, SlotName, "Видалення сертифіката", ""))
                return false;
            // Deletes the key entry matched to the certificate, then rewrites the file. A missing
            // key lets the store's exception through.
            KStore.deleteKeyEntry(SelectedSlot, KStore.getPrivateKey(SelectedSlot, cert));
            SaveContainer();
            return true;
        }

        /// <summary>
        ///     Пароль контейнера; новый контейнер принимает введенный пароль как свой.
        /// </summary>
        protected override bool LoginF(int slot, string labelToShow, string whyLogin, string greeting)
        {
            if (KStore.isLoggedIn(slot))
                return true;
            var pinPage = new PinPage();
            if (pinPage.ShowD(KStore.getSlotInfo(slot).maxPasswordLength, labelToShow, whyLogin, Application.Current.MainWindow, greeting) != MessageBoxResult.OK)
                throw new CryptoModuleException(ErrorCodes.ERR_CANCELED_BY_USER);
            string password = pinPage.GetPin();
            // The page's copy of the PIN is cleared once read.
            pinPage.Clear();
            // For a new container, the entered text first becomes its password, so login then
            // checks against that same text.
            if (isNew)
                KStore.changePassword(slot, null, password);
            try
            {
                KStore.login(slot, password);
                return true;
            }
            catch (KeyStoreInvalidPasswordException)
            {
                // Returning false makes callers skip their change.
                MessagePage.Show("Неправильний пароль контейнера.", Application.Current.MainWindow);
                return false;
            }
        }
    }
}
