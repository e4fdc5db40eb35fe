/*
 * Implements the key store over an in-memory array of DatSlot objects, each built from a main DAT
 * blob and an optional companion blob. The constructors fill the array with a single empty or
 * given slot, or with one slot per matching file on disk. addSlot only appends, so slot numbers
 * are array indices that stay fixed. Public methods check the index, then ask the slots to find a
 * key bag by subject key identifier, public key, certificate identifier or label. makeKey turns
 * the bag's PKCS#8 data into a PrivateKey through the algorithm factory, and file-backed slots
 * keep their path so updateSlot can write them back.
 */
using System;
using System.IO;
using System.Collections.Generic;
using BridaVia.Certificates;
using BridaVia.PrivateKeys;
using BridaVia.Algorithms;
using BridaVia.Transport;

namespace BridaVia.KeyStores {
    /// <summary>
    /// Хранилище ключей и сертификатов - связка DAT-файлов
    /// 
    /// Внутренняя архитектура DAT-файла полностью соответствует Corestoreg и является PKCS#12 bag'ом. Очевидно, 
    /// если связка содержит несколько аналогичных всем прочим ключей (в KeyStore всегда оказывается один и тот же,
    /// на который попадаем в первую очередь - сначала уточняем все слоты, потом работаем).
    /// 
    /// </summary>
    public class KeyStoreDAT : KeyStore{

        /// <summary>
        /// Factory shared with every slot and used by makeKey to build PrivateKey objects.
        /// </summary>
        private CryptoAlgorithmFactory algs;
        /// <summary>
        /// Starts empty so that addSlot can grow it; a slot's index is its number.
        /// </summary>
        private DatSlot[] slots = new DatSlot[0];

		/// <summary>
		/// конструктор - один пустой слот
		/// </summary>
		/// <param name="algs">абстрактная фабрика для алгоритмов</param>
		public KeyStoreDAT(CryptoAlgorithmFactory algs){
            this.algs = algs;
            addSlot(null, null, "default");
        }


		/// <summary>
		/// один слот для сохраненного массива ключей
		/// </summary>
		/// <param name="key6Blob">данные 6.dat</param>
		/// <param name="key11Blob">данные 11.dat</param>
		/// <param name="algs">генератор крипто-алгоритмов (фабрика общего уровня, которая может использоваться любыми приложениями)</param>
		public KeyStoreDAT(byte[] key6Blob, byte[] key11Blob, CryptoAlgorithmFactory algs){
            this.algs = algs;
            addSlot(key6Blob, key11Blob, "default");
        }


		/// <summary>
		/// Создать хранилище по блобу из файла (заначит, ищем файл 11 в той же папке
		/// </summary>
		/// <param name="fileMask">имя файла или маска для DAT-файлов, различаются по символам "*?" - через стандартный вызов Directory::GetFiles()</param>
		/// <param name="algs">генератор крипто-алгоритмов (фабрика общего уровня, которая может использоваться любыми приложениями)</param>
		public KeyStoreDAT(String fileMask, CryptoAlgorithmFactory algs){

            this.algs = algs;

            string folder = Path.GetDirectoryName(fileMask);
            string fname = Path.GetFileName(fileMask);
            string[] ffounds = new string[ ]{ fileMask };

            // Wildcards '*' or '?' in the file-name part switch to a directory search; a plain
            // name must exist, or FileNotFoundException is thrown at once.
            bool spl = fname.IndexOfAny(new char[]{  '*' , '?' }) >= 0;
            if(spl){
                // An empty directory part searches the current directory.
                ffounds = Directory.GetFiles(string.IsNullOrEmpty(folder) ? "." : folder, fname);
            } else
            if(!File.Exists(ffounds[0]))
                throw new FileNotFoundException( "" , ffounds[0] );

            // For a wildcard mask, no matches produce an empty store without error; for a single
            // file that fails the content check, no slot is added and FileNotFoundException
            // follows the loop.
            foreach(string fn in ffounds){

                byte[] file = File.ReadAllBytes(fn);
                byte[] file2 = null;

                // Files of 16 bytes or fewer, or ones not starting with the SEQUENCE tag 0x30, are
                // skipped and get no slot.
                if(file.Length > 16 && file[0] == 0x30){ // sequence tag - содержимое не должно быть коротким по любому

                    if(fn.ToLowerInvariant().EndsWith("6.dat")){

                        // Builds the companion name by replacing the '6' before ".dat" with "11",
                        // e.g. keys6.dat becomes keys11.dat.
                        string file2Name = fn.Remove(fn.Length-5, 1).Insert(fn.Length-5, "11");
                        // A missing or unreadable companion file leaves file2 null, and the slot
                        // is built from the main file alone.
                        try {
                            file2 = File.ReadAllBytes(file2Name);
                        } catch {}
                    }
                    // The slot is described by the file name without its extension, and fileName
                    // marks it as file-backed for updateSlot.
                    int ix = addSlot(file, file2, Path.GetFileNameWithoutExtension(fn));
                    slots[ix].fileName = fn;
                }
            }

            // для одиночного файла возвращаем ошибку, если он не задан
            if(!spl && slots.Length != 1)
                throw new FileNotFoundException( "" , ffounds[0] );
        }

        private void ensureSlot(int slot){
            // Negative numbers are rejected here, so methods that call this do not accept -1 as a
            // slot.
            if(slot < 0 || slot >= slots.Length)
                throw new DsInvalidParamException();
        }

		/// <summary>
		/// добавить данные в хранилище (например, мы загрузили связку из двух 6.dat и 11.dat)
		/// </summary>
		/// <param name="data">данные 6.dat</param>
		/// <param name="exdata">данные 11.dat (необязательно, может быть null)</param>
		/// <param name="slotDescription">имя слота</param>
		/// <returns>номер слота</returns>
		public int addSlot(byte[] data, byte[] exdata, string slotDescription){
            int oldLength = slots.Length;

            DatSlot aSlot = new DatSlot(data, exdata, slotDescription, algs);
            Array.Resize(ref slots, oldLength+1);
            slots[oldLength] = aSlot;

            // The new slot's number is the old array length, e.g. 0 for the first slot.
            return oldLength;
        }


        public override byte[] getEncoded(int slot){
            ensureSlot(slot);
            return slots[slot].getEncoded();
        }

		/// <summary>
		/// Записать слот обратно в файл
		/// </summary>
		/// <param name="slot"></param>
		public override void updateSlot(int slot){

            ensureSlot(slot);
            // Slots created from byte arrays have no file name and cannot be written back.
            if(slots[slot].fileName == null)
				throw new DsInvalidOperationException("memory slot");

            // The attributes are replaced by Archive so that a read-only file can be overwritten,
            // and the saved attributes are put back after the write.
            FileAttributes oldAttr = File.GetAttributes(slots[slot].fileName);
            File.SetAttributes(slots[slot].fileName, FileAttributes.Archive); // очищаем атрибуты, если там R/O

            File.WriteAllBytes(slots[slot].fileName, slots[slot].getEncoded() );

            // восстанавливаем

            File.SetAttributes(slots[slot].fileName, oldAttr);
            
        }

        /// <summary>
        /// прямое локальное создание ключа из кода
        /// 
        /// далее его можно привязать к слоту и работать
        /// </summary>
        /// <param name="slot"></param>
        /// <param name="bagIx"></param>
        /// <returns>привязанный ключ</returns>
		protected PrivateKey makeKey(int slot, int bagIx){

            // A negative index is how the slot lookups report no match, so every getPrivateKey
            // overload ends here with KeyStoreNotFoundException when nothing was found.
            if(bagIx < 0)
				throw new KeyStoreNotFoundException();

            // A null PKCS#8 blob is reported as a need to log in first.
            byte[] pkcs8 = slots[slot].pkcs8data(bagIx);
            if(pkcs8 == null)
                throw new KeyStoreLoginRequiredException();

            // The factory picks the signer from the PKCS#8 data; null means no algorithm fits,
            // which raises DsAlgorithmException.
            PrivateKey nkey = algs.getSignerAlg(pkcs8, null, -1, null);
			if(nkey == null) 
				throw new DsAlgorithmException();

            return nkey;
        }

        //
        // public-level API
        //
   
		/// <summary>
		/// Перечислить слоты (для DAT-файлов - все файлы в папке)
		/// </summary>
		/// <param name="rescan">не используется</param>
		/// <returns>массив слотов</returns>
		public override int[] enumSlots(bool rescan){
            // Slot numbers run from 0 to Length-1; rescan is not used.
            int[] result = new int[slots.Length];
            for(int ix=0; ix < result.Length; ix++)
                result[ix] = ix;
            return result;
        }

		public override string[] enumLabels(int slot){

            ensureSlot(slot);

            List<string> result = new List<string>();
            // One entry per bag, in bag order, as returned by getBagLabel.
            for(int ix=0; ix < slots[slot].bagsLength; ix++){
                result.Add(slots[slot].getBagLabel(ix));
            }

            return result.ToArray();
        }

		/// <summary>
		/// информация о слоте - в том числе описание связки
		/// </summary>
		/// <param name="slot">номер слота</param>
		/// <returns>информация о слоте</returns>
		public override SlotInfo getSlotInfo(int slot){

            ensureSlot(slot);

            SlotInfo result = new SlotInfo();

            result.description = slots[slot].description;
            result.label = string.Empty;
            result.serial = string.Empty;

            // Base flags for every DAT slot, with 0x4080 added when the slot holds data.
            result.flags = 0x00000049u;
            if(!slots[slot].empty)
                result.flags |= 0x00004080u;

            // Password length limits reported for DAT slots: 6 to 64.
            result.minPasswordLength = 6;   // пока 6 DAT
            result.maxPasswordLength = 64;

            result.hardware = false;
            result.pinpad   = false;

            return result;
        }


		public override int findSlot(string idString){

           // A null or empty id selects slot 0 when any slot exists.
           if(idString == null || idString.Length == 0){
                if(slots.Length > 0)return 0;

                throw new KeyStoreNotFoundException();
           }

            for(int ix = 0; ix < slots.Length; ix++){

                // A leading '@' asks for a case-insensitive prefix match on the description, e.g.
                // "@key" matches a slot described as "Keys6"; otherwise the whole description must
                // match, ignoring case. The first matching slot wins.
                if(idString[0] == '@'){ // значит нестрогое описание
                    if(slots[ix].description.StartsWith(idString.Substring(1), StringComparison.CurrentCultureIgnoreCase))
                        return ix;
                } else {
                    if(slots[ix].description.Equals(idString, StringComparison.CurrentCultureIgnoreCase))
                        return ix;
                }

            }

            // No match throws rather than returning a slot number.
            throw new KeyStoreNotFoundException();      // не нашли
        }

		public override int findSlot(Certificate cert){

            // пробуем найти первый по идентификатору
            byte[] idBlob = cert.getSubjectKeyIdentifier();
            // The subject key identifier is tried in every slot before any public-key comparison,
            // so an identifier match in a later slot beats a public-key match in an earlier one.
            if(idBlob != null){

                for(int iSlot = 0; iSlot < slots.Length; iSlot++){
                    int key = slots[iSlot].keyByKeyIdentifier( idBlob );
                    if(key >= 0){
                        // The matched key's slot is offered the certificate through
                        // trySuitableCertificate before the slot number is returned.
                        slots[iSlot].trySuitableCertificate(key, cert);
                        return iSlot;
                    }
                }
            }
            // затем - по открытому ключу
            byte[] pubkeyVal = cert.getPublicKeyInfo();

            for(int iSlot = 0; iSlot < slots.Length; iSlot++){
                int key = slots[iSlot].keyByPublic( pubkeyVal );
                if(key >= 0){
                    slots[iSlot].trySuitableCertificate(key, cert);
                    return iSlot;
                }
            }

            throw new KeyStoreNotFoundException();      // не нашли       

        }

		public override int findSlot(byte[] derCertIdentifier){

            // A first byte of 0x04 (the OCTET STRING tag) is taken as a wrapped subject key
            // identifier, extracted with Ddec; anything else is matched whole as a certificate
            // identifier. An empty array throws IndexOutOfRangeException here.
            if(derCertIdentifier[0] == (byte)0x04){

                byte[] Q;

                Ddec.DerGetElementBuf(derCertIdentifier, "Q", out Q);

                // If extraction yields null, no slot is searched and the not-found exception
                // follows.
                if(Q != null)
                    for(int iSlot = 0; iSlot < slots.Length; iSlot++){
                        int key = slots[iSlot].keyByKeyIdentifier( Q );
                        if(key >= 0){
                            return iSlot;
                        }
                    }

            } else {

                for(int iSlot = 0; iSlot < slots.Length; iSlot++){
                    int key = slots[iSlot].keyByCertId( derCertIdentifier );
                    if(key >= 0){
                        return iSlot;
                    }
                }

            }

            throw new KeyStoreNotFoundException();      // не нашли 

        }

		
		public override void login(int slot, string password){
            ensureSlot(slot);
            // The slot's login returns false on a wrong password, which becomes
            // KeyStoreInvalidPasswordException.
            if(!slots[slot].login(password))
                throw new KeyStoreInvalidPasswordException();
        }

		public override bool isLoggedIn(int slot){
            ensureSlot(slot);
            return slots[slot].isLoggedIn();
        }

		public override void logout(int slot){
            ensureSlot(slot);
            slots[slot].logout();
        }

		public override void changePassword(int slot, string oldPassword, string newPassword){
            ensureSlot(slot);
            if(!slots[slot].changePassword(oldPassword, newPassword))
                throw new KeyStoreInvalidPasswordException();
        }

		public override PrivateKey getPrivateKey(int slot, Certificate cert){

            ensureSlot(slot);
            int key = -1;

            // при столкновении приоритет за SubjectKeyIP

            byte[] idBlob = cert.getSubjectKeyIdentifier();
            // The subject key identifier is tried first, and the public key only when the
            // identifier is absent or unmatched; either hit offers the certificate to the slot.
            if(idBlob != null){

                key = slots[slot].keyByKeyIdentifier(idBlob);
                if(key >= 0){
                    slots[slot].trySuitableCertificate(key, cert);
                }
            }

            if(key < 0){
                byte[] pubkeyVal = cert.getPublicKeyInfo();
                key = slots[slot].keyByPublic(pubkeyVal);
                if(key >= 0){
                    slots[slot].trySuitableCertificate(key, cert);
                }
            }

            // key stays -1 when both lookups fail, which makeKey reports as not found.
            return makeKey(slot, key);
        }

		public override PrivateKey getPrivateKey(int slot, byte[] derCertIdentifier){
            ensureSlot(slot);

            int key = -1;

            // Same split as in findSlot(byte[]), but searching only the given slot.
            if(derCertIdentifier[0] == (byte)0x04){     // octetString

                byte[] Q;
                
                Ddec.DerGetElementBuf(derCertIdentifier, "Q", out Q);
                if(Q != null)
                    key = slots[slot].keyByKeyIdentifier( Q );

            } else
                // с сертификатом такой трюк не прокатит
                key = slots[slot].keyByCertId( derCertIdentifier );

            return makeKey(slot, key);
        }

        public override PrivateKey getPrivateKey(int slot, string label){
            ensureSlot(slot);

            // No label match gives a negative index, and thus KeyStoreNotFoundException from
            // makeKey.
            int key = slots[slot].keyByLabel(label);

            return makeKey(slot, key);
        }

        public override Certificate getCertificate(int nslot, PrivateKey privKey){
            
            // Any negative nslot searches all slots in order; only numbers that are too large are
            // rejected.
            if(nslot >= slots.Length)
                throw new DsInvalidParamException();
            
            byte[] pubkeyVal = privKey.getPublicKeyInfo();

            Certificate cert = null;

            // The first slot holding a certificate for the key's public key wins; null is returned
            // when none does.
            for(int ix = 0; ix < slots.Length; ix++)
                if((nslot < 0) || (nslot == ix)){

                    int iCert = slots[ix].certByPublic(pubkeyVal);
                    if(iCert >= 0){
                        cert = slots[ix].getCert(iCert);
                        break;
                    }
                }

            return cert;
        }

		public override Certificate[] getCertificates(int nslot, bool withKeyOnly, 
                     uint usageFlags, string algOidPrefix)
		{
            if(nslot >= slots.Length)
                throw new DsInvalidParamException();

            List<Certificate> result = new List<Certificate>();

            for(int iSlot = 0; iSlot < slots.Length; iSlot++)
                if((nslot < 0) || (nslot == iSlot)){

                    for(int ix = 0; ix < slots[iSlot].bagsLength; ix++){
                        Certificate cert = slots[iSlot].getCert(ix);
                        // Bags without a certificate are skipped.
                        if(cert == null)
                            continue;

                        // Every requested usage bit must be met by the key-usage byte: USAGE_CA
                        // needs a bit of 0x06, USAGE_SIGN one of 0xC0 and USAGE_ENCRYPT one of
                        // 0x38; USAGE_ALL (0) skips all three tests.
                        byte Ku = cert.getKu();
                        // на назначение ключа
                        if(((usageFlags & KeyStore.USAGE_CA) != 0) && (Ku & (byte)(0x02+0x04)) == 0)continue;
                        if(((usageFlags & KeyStore.USAGE_SIGN) != 0) && (Ku & (byte)((0x01 << 6)+(0x01 << 7))) == 0)continue;
                        if(((usageFlags & KeyStore.USAGE_ENCRYPT) != 0) && (Ku & (byte)((0x01 << 3)+(0x01 << 4)+(0x01 << 5))) == 0)continue;

                        // алгоритм

                        if(algOidPrefix != null && !cert.getPublicKeyAlgOid().StartsWith(algOidPrefix))continue;

                        // есть ли ключ?
                        if(withKeyOnly){

                            // A certificate counts as having a key when its subject key
                            // identifier, or failing that its public key, matches a key in the
                            // same slot.
                            int keyIx = -1;
                            byte[] id = cert.getSubjectKeyIdentifier();
                            if(id != null)
                                keyIx = slots[iSlot].keyByKeyIdentifier(id);
                            if(keyIx < 0)
                                keyIx = slots[iSlot].keyByPublic(cert.getPublicKeyInfo());
                            if(keyIx < 0)
                                continue;
                        }


                        result.Add(cert);
                    }
                }

            // Returns an empty array, not null, when nothing passes the filters.
            return result.ToArray();
        }

		public override Certificate[] getCertificateChain(Certificate cert){

            // Fixed room for 16 issuers, matching maxDepth; the array is cut to the real count at
            // the end.
            Certificate[] result = new Certificate[16];
            int resIx = 0;

            int maxDepth = 16;

            // A self-signed certificate has no issuers to add, so the chain is empty; the input
            // certificate itself is never part of the result.
            if(cert.isSelfSigned())
                return new Certificate[0];

            bool foundOne;
            // Stops when no signer is found, when the newest entry is self-signed, or when 16
            // entries are collected.
            do {
                foundOne = false;

                // Each pass takes the first certificate in any slot that signed the current one
                // and climbs to it; e.g. leaf, intermediate, root yields [intermediate, root].
                for(int iSlot = 0; iSlot < slots.Length; iSlot++){
                    for(int ix = 0; ix < slots[iSlot].bagsLength; ix++){
                        Certificate cCert = slots[iSlot].getCert(ix);
                        if(cCert != null && cCert.isSignerOf(cert)){
                            cert = cCert;
                            result[resIx++] = cert;
                            foundOne = true;
                            break;
                        }
                    }
                    if(foundOne)
                        break;
                }


            } while(foundOne && !cert.isSelfSigned() && resIx < maxDepth);


            Array.Resize(ref result, resIx);

            return result;
        }

        
        public override byte[] getKeyIdentifier(int slot, string label){

            ensureSlot(slot);

            byte[] result = slots[slot].keyIdByLabel(label);
            // Clones the identifier so the caller cannot change the slot's own array; null means
            // no key carries that label.
            if(result != null)
                result = (byte[])result.Clone();

            return result;
        }

        public override int findAssociatedCertificates(int nslot, string pathList){

            if(nslot >= slots.Length)
                throw new DsInvalidParamException();

            int rc = 0;

            for(int iSlot = 0; iSlot < slots.Length; iSlot++)
                if((nslot < 0) || (nslot == iSlot)){

                    // Adds up the counts reported by each selected slot; a negative nslot selects
                    // all of them.
                    rc += slots[iSlot].findExternalCertificates(pathList);
                }

            return rc;
        }

		public override int findAssociatedCertificatesByCMP(int nslot, UriTransport transport, string urlList){

            if(nslot >= slots.Length)
                throw new DsInvalidParamException();

            int rc = 0;

            for(int iSlot = 0; iSlot < slots.Length; iSlot++)
                if((nslot < 0) || (nslot == iSlot)){

                    rc += slots[iSlot].findExternalCertificatesCMP(transport, urlList);
                }

            return rc;
        }

        public override void storeAssociatedCertificates(int nslot, string folderPath){

            if(nslot >= slots.Length)
                throw new DsInvalidParamException();

            for(int iSlot = 0; iSlot < slots.Length; iSlot++)
                if((nslot < 0) || (nslot == iSlot)){

                    for(int nCert = 0; nCert < slots[iSlot].bagsLength; nCert++){
                    
                        Certificate cert = slots[iSlot].getCert(nCert);
                        if(cert != null){

                            // File names come from CertstoreCms.makeCachingFilename; WriteAllBytes
                            // overwrites an existing file of the same name.
                            string cfname = CertstoreCms.makeCachingFilename(cert);
                            string fullName = Path.Combine(folderPath, cfname);

                            File.WriteAllBytes(fullName, cert.getEncoded() );
                        }
                    }
                }
        }


        public static CertstoreCms getCertificateChainCMP(UriTransport transport, string url, byte[] keyIdentifier, bool extendedSet){
            
            // The context is 1, or 2 when extendedSet is true; the fourth argument is passed as
            // null.
            int context = 1;

            if(extendedSet)
                context ++;

            return DatSlot.RequestCmpServer(transport, url, keyIdentifier, null, context);
        }
    }

}
