/*
 * Wraps one open PKCS#11 session handle together with the module that opened it, and forwards
 * object, key and crypto calls to the module's low-level wrapper f, always passing the stored
 * handle. Convenience methods build attribute templates through AttributeUtil, run the
 * FindObjectsInit, FindObjects, FindObjectsFinal sequence and read values back. Each of these
 * helpers frees its templates' unmanaged pValue buffers in finally blocks. Public keys, private
 * keys and certificates are tied together by sharing the same CKA_ID value. A handle of zero marks
 * the session as closed, and the finalizer closes it silently if the caller has not.
 */
using System;
using System.Text;
using System.Security.Cryptography;

using System.Runtime.InteropServices; //marhsal

using BridaVia.Pkcs11.Wrapper;

namespace BridaVia.PrivateKeys
{
    /// <summary>
    /// Every method uses the single hSession, so a search or multi-part operation started through
    /// one method must be finished before another of the same kind starts on this instance.
    /// </summary>
    public class Pkcs11Session
    {
        /// <summary>
        /// Module that opened the session; newSession asks it for another session on the same slot.
        /// </summary>
        protected Pkcs11Module p11module;
        /// <summary>
        /// Session handle from the token; 0 means closed, which close and closeSilent set and
        /// closeSilent checks.
        /// </summary>
        protected uint hSession;
        /// <summary>
        /// Function wrapper taken from the module at construction; all token calls in this class
        /// except newSession go through it.
        /// </summary>
        protected BridaVia.Pkcs11.Wrapper.Pkcs11Module f;


        /// <summary>
        /// Takes a handle that is already open and does not open a session itself; from here on
        /// this object closes that handle.
        /// </summary>
        public Pkcs11Session( Pkcs11Module aModule, uint aHandle )
        {
            p11module = aModule;
            f = p11module.f;
            hSession = aHandle;
        }

        /// <summary>
        /// Runs on garbage collection and closes without throwing; after an explicit close the
        /// handle is 0 and nothing is sent.
        /// </summary>
        ~Pkcs11Session()
        {
            this.closeSilent();
        }



        public Pkcs11Module getModule()
        {
            return p11module;
        }


        public uint getSessionHandle()
        {
            return this.hSession;
        }


        /// <summary>
        /// Reads this session's slot ID from the token and opens a new, independent session on that
        /// slot through the module; the current session stays open.
        /// </summary>
        public Pkcs11Session newSession()
        {
            CK_SESSION_INFO info = f.GetSessionInfo(this.hSession);
            return( p11module.newSession(info.slotID) );
        }


        /// <summary>
        /// Each call queries the token again rather than caching the state.
        /// </summary>
        public uint getSessionState()
        {
            CK_SESSION_INFO info = f.GetSessionInfo(this.hSession);
            return info.state;
        }

        /// <summary>
        /// Returns the device-specific error code from the session info; its meaning depends on the
        /// token.
        /// </summary>
        public uint getSessionDeviceError()
        {
            CK_SESSION_INFO info = f.GetSessionInfo(this.hSession);
            return info.ulDeviceError;
        }

        /// <summary>
        /// The handle is cleared only after CloseSession returns, so if that call throws the handle
        /// is kept and the finalizer tries again through closeSilent.
        /// </summary>
        public void close()
        {
            f.CloseSession( this.hSession );
            this.hSession = 0;
        }

        /// <summary>
        /// Can be called repeatedly: a zero handle is skipped, and the handle is cleared afterwards
        /// in every case that returns.
        /// </summary>
        public void closeSilent()
        {
            if (this.hSession != 0)
            {
                f.CloseSessionSilent(this.hSession);
            }
            this.hSession = 0;
        }

        /// <summary>
        /// Always logs in as the normal user (CKU.USER); there is no path here for the security
        /// officer.
        /// </summary>
        public void login( string password )
        {
            f.Login( this.hSession, CKU.USER, password );
        }

        public void logout()
        {
            f.Logout( this.hSession );
        }

        /// <summary>
        /// Both PIN strings are passed straight to the wrapper's SetPIN.
        /// </summary>
        public void changePin( string oldPassword, string newPassword )
        {
            f.SetPIN( this.hSession, oldPassword, newPassword );
        }

        /// <summary>
        /// First of three search steps: findObjectsInit, then findObjects as often as needed, then
        /// findObjectsFinal, which must run before another search starts on this session.
        /// </summary>
        public void findObjectsInit( CK_ATTRIBUTE[] pTemplate )
        {
            f.FindObjectsInit( this.hSession, pTemplate );
        }

        /// <summary>
        /// Returns up to maxCount handles per call; findAllObjects treats a shorter result as the
        /// end of the matches.
        /// </summary>
        public void findObjects( out uint[] objects, uint maxCount )
        {
            objects = f.FindObjects( this.hSession, maxCount );
        }

        public void findObjectsFinal()
        {
            f.FindObjectsFinal( this.hSession );
        }

        public uint createObject( CK_ATTRIBUTE[] attribs )
        {
            return f.CreateObject( this.hSession, attribs );
        }

        public void destroyObject( uint obj )
        {
            f.DestroyObject( this.hSession, obj );
        }

        /// <summary>
        /// Replaces the caller's array with the one the wrapper returns; the caller must free each
        /// returned pValue, as setCertificateForKey does.
        /// </summary>
        public void getAttributeValue( uint obj, ref CK_ATTRIBUTE[] attrs )
        {
            attrs = f.GetAttributeValue( this.hSession, obj, attrs );
            /* returns array filled with pValue pointing to an allocated memory */
        }

        public void setAttributeValue(uint obj, CK_ATTRIBUTE[] attrs)
        {
            f.SetAttributeValue(this.hSession, obj, attrs);
        }

        /// <summary>
        /// Reads one attribute as bytes. attrs is reassigned by GetAttributeValue, so finally frees
        /// the buffer the wrapper allocated; if that call throws, it frees the template's own
        /// pValue instead.
        /// </summary>
        public byte[] getAttributeValue(uint obj, uint attrType)
        {  
            CK_ATTRIBUTE[] attrs = { AttributeUtil.createAttribute((CKA)attrType) };
            try
            {
                attrs = f.GetAttributeValue(this.hSession, obj, attrs);
                // ulValueLen is the length the token reported, and exactly that many bytes are
                // copied out.
                byte[] value = new byte[attrs[0].ulValueLen];
                Marshal.Copy(attrs[0].pValue, value, 0, value.Length);
                return value;
            }
            finally
            {
                KernelUtil.FreeHGlobal(attrs[0].pValue);
            }
        }



        /// <summary>
        /// The template's pValue buffer comes from createAttribute and is released in finally
        /// whether or not SetAttributeValue succeeds.
        /// </summary>
        public void setAttributeValue(uint obj, uint attrType, byte[] attrValue )
        {
            CK_ATTRIBUTE[] attrs = { AttributeUtil.createAttribute((CKA)attrType, attrValue) };
            try
            {
                f.SetAttributeValue(this.hSession, obj, attrs);
            }
            finally
            {
                KernelUtil.FreeHGlobal(attrs[0].pValue);
            }
        }



        /// <summary>
        /// Collects every handle matching pTemplate in batches of 64, stopping after the first
        /// short batch. Example: 130 matches give batches of 64, 64 and 2 and a 130-element result;
        /// exactly 64 matches need a second, empty batch. The caller keeps ownership of pTemplate's
        /// buffers.
        /// </summary>
        public uint[] findAllObjects(CK_ATTRIBUTE[] pTemplate)
        {
            uint[] objects = null;
            f.FindObjectsInit(this.hSession, pTemplate);
            uint[] next_objects;
            do
            {
                next_objects = f.FindObjects(this.hSession, 64);
                if (objects == null)
                    objects = next_objects;
                else
                {
                    // After the resize objects.Length is already the new total, so the offset
                    // objects.Length - next_objects.Length is the old length: with 64 held and 2
                    // new, the array grows to 66 and copying starts at 64.
                    Array.Resize<uint>(ref objects, objects.Length + next_objects.Length);
                    Array.Copy(next_objects, 0, objects, objects.Length - next_objects.Length, next_objects.Length);
                }
            }
            while (next_objects.Length == 64);
            // Ends the search so the session can start another one.
            f.FindObjectsFinal(this.hSession);
            return objects;
        }

        /// <summary>
        /// Searches by object class only; the class attribute's buffer is freed even if the search
        /// throws.
        /// </summary>
        public uint[] findAllObjects(uint objClass)
        {
            CK_ATTRIBUTE[] pTemplate = { AttributeUtil.CreateClassAttribute( (CKO)objClass ) };
            uint[] objs;
            try
            {
                objs = findAllObjects(pTemplate);
            }
            finally
            {
                KernelUtil.FreeHGlobal(pTemplate[0].pValue);
            }
            return objs;
        }




        /// <summary>
        /// Finds the object of targetClass that shares baseHandle's CKA_ID, the link between a
        /// public key, its private key and its certificate. Only one match is requested, so a
        /// second object with the same ID is never seen; when nothing matches, Pkcs11Exception 0x82
        /// is thrown.
        /// </summary>
        public uint getBindedObjectHandle(uint baseHandle, uint targetClass)
        {
            CK_ATTRIBUTE[] pTemplate = new CK_ATTRIBUTE[]
            {
                AttributeUtil.createAttribute(CKA.ID), 
            };

            // Reads the ID into a buffer allocated by the wrapper; that attribute then becomes
            // findTemplate[1].
            pTemplate = f.GetAttributeValue(this.hSession, baseHandle, pTemplate);

            CK_ATTRIBUTE[] findTemplate = new CK_ATTRIBUTE[]
            {
                AttributeUtil.CreateClassAttribute( (CKO)targetClass ), 
                pTemplate[0],
            };
            try
            {
                f.FindObjectsInit(this.hSession, findTemplate);
                uint[] objs = f.FindObjects(this.hSession, 1);
                f.FindObjectsFinal(this.hSession);
                // FindObjects was capped at 1, so this is true only when nothing matched.
                if (objs.Length != 1)
                    throw new Pkcs11Exception(0x00000082);
                return objs[0];
            }
            finally
            {
                // Freeing findTemplate also releases the ID buffer read above, since
                // findTemplate[1] is that same attribute.
                for (int i = 0; i < findTemplate.Length; i++)
                {
                    KernelUtil.FreeHGlobal(findTemplate[i].pValue);
                }
            }
        }

        /// <summary>
        /// Builds a search template of up to four entries: class public key, CKA_TOKEN true, and
        /// the UTF-8 label and key bytes only when given. Example: with label null and publicKey
        /// set, count is 3, so the array is cut to class, token and the publicType attribute.
        /// publicType is the attribute type the key bytes are matched under.
        /// </summary>
        public uint getPublicKeyHandle(string label, uint publicType, byte[] publicKey)
        {
            CK_ATTRIBUTE[] pubTemplate = new CK_ATTRIBUTE[4];
            pubTemplate[0] = AttributeUtil.CreateClassAttribute(CKO.PUBLIC_KEY);
            pubTemplate[1] = AttributeUtil.createAttribute(CKA.TOKEN, new byte[] { 1 });
            int count = 2;
            if (label != null)
            {
                pubTemplate[count] = AttributeUtil.createAttribute(CKA.LABEL, Encoding.UTF8.GetBytes(label));
                count++;
            }
            if (publicKey != null)
            {
                pubTemplate[count] = AttributeUtil.createAttribute((CKA)publicType, publicKey);
                count++;
            }
            // Drops unused trailing slots so no empty attribute reaches the token and the finally
            // loop frees only filled entries.
            Array.Resize<CK_ATTRIBUTE>(ref pubTemplate, count);

            try
            {
                this.f.FindObjectsInit(this.hSession, pubTemplate);
                uint[] objs = this.f.FindObjects(this.hSession, 1);
                this.f.FindObjectsFinal(this.hSession);
                if (objs.Length != 1)
                    throw new Pkcs11Exception(0x00000082);
                return objs[0];
            }
            finally
            {
                for (int i = 0; i < pubTemplate.Length; i++)
                {
                    KernelUtil.FreeHGlobal(pubTemplate[i].pValue);
                }
            }
        }


        /// <summary>
        /// Locates the public key first, then follows its CKA_ID to the private key; each search
        /// throws Pkcs11Exception 0x82 when it finds nothing.
        /// </summary>
        public uint getPrivateKeyHandle(string label, uint publicType, byte[] publicKey)
        {
            uint objPub = getPublicKeyHandle(label, publicType, publicKey);
            return (getBindedObjectHandle(objPub, (uint)CKO.PRIVATE_KEY) );
        }

        /// <summary>
        /// Finds the first CKO_DATA object matching the optional label and application strings
        /// (both UTF-8) and returns its CKA_VALUE; with both null, any data object matches.
        /// </summary>
        public byte[] getDataValue(string label, string app)
        {
            CK_ATTRIBUTE[] pubTemplate = new CK_ATTRIBUTE[3];
            pubTemplate[0] = AttributeUtil.CreateClassAttribute(CKO.DATA);
            int count = 1;
            if (label != null)
            {
                pubTemplate[count] = AttributeUtil.createAttribute(CKA.LABEL, Encoding.UTF8.GetBytes(label));
                count++;
            }
            if (app != null)
            {
                pubTemplate[count] = AttributeUtil.createAttribute(CKA.APPLICATION, Encoding.UTF8.GetBytes(app));
                count++;
            }
            Array.Resize<CK_ATTRIBUTE>(ref pubTemplate, count);

            uint[] objs;
            try
            {
                this.f.FindObjectsInit(this.hSession, pubTemplate);
                objs = this.f.FindObjects(this.hSession, 1);
                this.f.FindObjectsFinal(this.hSession);
                if (objs.Length != 1)
                    throw new Pkcs11Exception(0x00000082);
            }
            finally
            {
                for (int i = 0; i < pubTemplate.Length; i++)
                {
                    KernelUtil.FreeHGlobal(pubTemplate[i].pValue);
                }
            }


            // Only the type is set; pValue is left zero so the buffer the wrapper returns is the
            // one the finally block frees.
            CK_ATTRIBUTE[] template = new CK_ATTRIBUTE[1];
            template[0].type = (uint)CKA.VALUE;
            try
            {
                template = this.f.GetAttributeValue(this.hSession, objs[0], template);
                byte[] pubVal = new byte[template[0].ulValueLen];
                Marshal.Copy(template[0].pValue, pubVal, 0, pubVal.Length);
                return pubVal;
            }
            finally
            {
                for (int i = 0; i < template.Length; i++)
                {
                    KernelUtil.FreeHGlobal(template[i].pValue);
                }
            }
        }



        /// <summary>
        /// Returns the value of the first certificate object whose CKA_SUBJECT equals subject;
        /// Pkcs11Exception 0x82 is thrown if there is none.
        /// </summary>
        public byte[] getCertificateBySubject(byte[] subject)
        {
            CK_ATTRIBUTE[] template = new CK_ATTRIBUTE[2];
            template[0] = AttributeUtil.CreateClassAttribute(CKO.CERTIFICATE);
            template[1] = AttributeUtil.createAttribute(CKA.SUBJECT, subject);
            uint[] objs;
            try
            {
                this.f.FindObjectsInit(this.hSession, template);
                objs = this.f.FindObjects(this.hSession, 1);
                this.f.FindObjectsFinal(this.hSession);
                if (objs.Length != 1)
                    throw new Pkcs11Exception(0x00000082);
            }
            finally
            {
                for (int i = 0; i < template.Length; i++)
                {
                    KernelUtil.FreeHGlobal(template[i].pValue);
                }
            }
            // A separate template reads CKA_VALUE, because the search template's buffers were
            // already freed above.
            CK_ATTRIBUTE[] val_template = new CK_ATTRIBUTE[1];
            val_template[0].type = (uint)CKA.VALUE;
            try
            {
                val_template = this.f.GetAttributeValue(this.hSession, objs[0], val_template);
                byte[] pubVal = new byte[val_template[0].ulValueLen];
                Marshal.Copy(val_template[0].pValue, pubVal, 0, pubVal.Length);
                return pubVal;
            }
            finally
            {
                for (int i = 0; i < val_template.Length; i++)
                {
                    KernelUtil.FreeHGlobal(val_template[i].pValue);
                }
            }
        }

        /// <summary>
        /// Replaces the certificate linked to keyHandle. The old one, found by shared CKA_ID, is
        /// destroyed first. A new certificate object is then created with the key's label, ID and
        /// token flag plus certValue.
        /// </summary>
        public void setCertificateForKey(uint keyHandle, byte[] certValue)
        {
            try
            {
                // Any Pkcs11Exception here, including the 0x82 raised when no certificate exists
                // yet, is swallowed so that storing a first certificate still proceeds.
                uint oldCert = getBindedObjectHandle(keyHandle, (uint)CKO.CERTIFICATE );
                destroyObject(oldCert);
            }
            catch (Pkcs11Exception)
            { 

            }

            CK_ATTRIBUTE[] template = new CK_ATTRIBUTE[3];
            try
            {
                template[0].type = (uint)CKA.LABEL;
                template[1].type = (uint)CKA.ID;
                template[2].type = (uint)CKA.TOKEN;
                // Fills the three entries with wrapper-allocated values; the reassigned array is
                // what the finally loop frees.
                getAttributeValue(keyHandle, ref template);
                // Grows to five entries, keeping the three values read and adding class and value;
                // all five pValue buffers are freed in finally.
                Array.Resize<CK_ATTRIBUTE>(ref template, 5);
                template[3] = AttributeUtil.CreateClassAttribute(CKO.CERTIFICATE);
                template[4] = AttributeUtil.createAttribute(CKA.VALUE, certValue );
                this.createObject(template);
            }
            finally
            {
                for (int i = 0; i < template.Length; i++)
                {
                    KernelUtil.FreeHGlobal(template[i].pValue);
                }
            }
        }




        #region cryptoki crypto functions
        public void generateRandom(byte[] pBuf)
        {
            f.GenerateRandom(this.hSession, pBuf);
        }

        /// <summary>
        /// The mechanism carries no parameter; the caller owns both templates and their buffers.
        /// </summary>
        public void generateKeyPair(uint mtype, CK_ATTRIBUTE[] pubTpl, CK_ATTRIBUTE[] privTpl, out uint hPubKey, out uint hPrivKey)
        {
            CK_MECHANISM mech = new CK_MECHANISM();
            mech.mechanism = mtype;
            f.GenerateKeyPair( this.hSession, mech, pubTpl, privTpl, out hPubKey, out hPrivKey);
        }

        /// <summary>
        /// Creates a session-only key pair (CKA_TOKEN false) for derivation. The same template goes
        /// to both halves, so public and private key get identical TOKEN, DERIVE, PRIVATE and
        /// EC_PARAMS values.
        /// </summary>
        public void generateEphemeralKeyPair(uint mtype, byte[] ecParams, out uint hPubKey, out uint hPrivKey)
        {
            CK_MECHANISM mech = new CK_MECHANISM();
            mech.mechanism = mtype;
            CK_ATTRIBUTE[] pTemplate = new CK_ATTRIBUTE[]
            {
                AttributeUtil.createAttribute(CKA.TOKEN, new byte[]{ 0 }), 
                AttributeUtil.createAttribute(CKA.DERIVE, new byte[]{ 1 }), 
                AttributeUtil.createAttribute(CKA.PRIVATE, new byte[]{ 1 }), 
                AttributeUtil.createAttribute(CKA.EC_PARAMS, ecParams), 
            };
            try
            {
                f.GenerateKeyPair(this.hSession, mech, pTemplate, pTemplate, out hPubKey, out hPrivKey);
            }
            finally
            {
                for (int i = 0; i < pTemplate.Length; i++)
                {
                    KernelUtil.FreeHGlobal(pTemplate[i].pValue);
                }
            }
        }


        /// <summary>
        /// Generates a session secret key of keytype. When body is given, the key is made
        /// non-sensitive so its CKA_VALUE can be read back into body, which must hold at least
        /// ulValueLen bytes. With body null, the key stays sensitive and only the handle is
        /// returned.
        /// </summary>
        public uint generateSecretKey(uint mtype, uint keytype, byte[] body)
        {
            CK_MECHANISM mech = new CK_MECHANISM();
            mech.mechanism = mtype;
            CK_ATTRIBUTE[] pTemplate = new CK_ATTRIBUTE[]
            {
                AttributeUtil.CreateClassAttribute( CKO.SECRET_KEY ),
                AttributeUtil.createAttribute(CKA.TOKEN, new byte[]{ 0 }), 
                AttributeUtil.createAttribute(CKA.EXTRACTABLE, new byte[]{ 1 }), 
                AttributeUtil.createAttribute(CKA.SENSITIVE, new byte[]{ (byte)((body!=null)?0:1) }), 
                AttributeUtil.createAttribute(CKA.KEY_TYPE, BitConverter.GetBytes(keytype)), 
            };

            uint hKey = 0;
            try
            {
                hKey = f.GenerateKey(this.hSession, mech, pTemplate);
            }
            finally
            {
                for (int i = 0; i < pTemplate.Length; i++)
                {
                    KernelUtil.FreeHGlobal(pTemplate[i].pValue);
                }
            }
            if (body != null)
            {
                CK_ATTRIBUTE[] template = new CK_ATTRIBUTE[1];
                template[0].type = (uint)CKA.VALUE;
                try
                {
                    f.GetAttributeValue(this.hSession, hKey, template);
                    Marshal.Copy(template[0].pValue, body, 0, (int)template[0].ulValueLen);
                }
                finally
                {
                    for (int i = 0; i < template.Length; i++)
                    {
                        KernelUtil.FreeHGlobal(template[i].pValue);
                    }
                }
            }
            return hKey;
        }

        public void wrapKey(uint mtype, uint wrappingKey, uint hKey, out byte[] wrappedKey)
        {
            CK_MECHANISM mech = new CK_MECHANISM();
            mech.mechanism = mtype;
            wrappedKey = f.WrapKey( this.hSession, mech, wrappingKey, hKey );
        }

        /// <summary>
        /// Unwraps into a session secret key. With extractable true, CKA_SENSITIVE false and
        /// CKA_EXTRACTABLE true fill the two placeholder slots. Otherwise those empty slots are cut
        /// off, so only class, token and key type are sent.
        /// </summary>
        public uint unwrapKey(uint mtype, uint wrappingKey, byte[] wrappedKey, uint keytype, bool extractable)
        {
            CK_MECHANISM mech = new CK_MECHANISM();
            mech.mechanism = mtype;
            CK_ATTRIBUTE[] pTemplate = new CK_ATTRIBUTE[]
            {
                AttributeUtil.CreateClassAttribute( CKO.SECRET_KEY ),
                AttributeUtil.createAttribute(CKA.TOKEN, new byte[]{ 0 }), 
                AttributeUtil.createAttribute(CKA.KEY_TYPE, BitConverter.GetBytes(keytype)), 
                new CK_ATTRIBUTE(), new CK_ATTRIBUTE()
            };
            if( extractable )
            {
                pTemplate[3] = AttributeUtil.createAttribute(CKA.SENSITIVE, new byte[]{ 0 });
                pTemplate[4] = AttributeUtil.createAttribute(CKA.EXTRACTABLE, new byte[]{ 1 });
            }
            else
            {
                Array.Resize<CK_ATTRIBUTE>(ref pTemplate, 3);
            }

            uint hKey = 0;
            try
            {
                hKey = f.UnwrapKey(this.hSession, mech, wrappingKey, wrappedKey, pTemplate);
            }
            finally
            {
                for (int i = 0; i < pTemplate.Length; i++)
                {
                    KernelUtil.FreeHGlobal(pTemplate[i].pValue);
                }
            }
            return hKey;
        }

        /// <summary>
        /// Derives a session secret key from objPriv using the caller's mechanism, parameters
        /// included. A generic-secret result is made readable (not sensitive, extractable); any
        /// other key type gets CKA_WRAP and CKA_UNWRAP instead.
        /// </summary>
        public uint deriveKey(CK_MECHANISM mech, uint objPriv, uint keytype)
        {
            CK_ATTRIBUTE[] pTemplate = new CK_ATTRIBUTE[]
            {
                AttributeUtil.CreateClassAttribute( CKO.SECRET_KEY ),
                AttributeUtil.createAttribute(CKA.TOKEN, new byte[]{ 0 }), 
                AttributeUtil.createAttribute(CKA.KEY_TYPE, BitConverter.GetBytes(keytype)), 
                new CK_ATTRIBUTE(), new CK_ATTRIBUTE()
            };
            // Both branches fill slots 3 and 4, so the template always sends five real entries.
            if (keytype == (int)CKK.GENERIC_SECRET)
            {
                pTemplate[3] = AttributeUtil.createAttribute(CKA.SENSITIVE, new byte[] { 0 });
                pTemplate[4] = AttributeUtil.createAttribute(CKA.EXTRACTABLE, new byte[] { 1 });
            }
            else
            {
                pTemplate[3] = AttributeUtil.createAttribute(CKA.WRAP, new byte[] { 1 });
                pTemplate[4] = AttributeUtil.createAttribute(CKA.UNWRAP, new byte[] { 1 });
            }

            uint hKey = 0;
            try
            {
                hKey = f.DeriveKey( this.hSession, mech, objPriv, pTemplate);
            }
            finally
            {
                for (int i = 0; i < pTemplate.Length; i++)
                {
                    KernelUtil.FreeHGlobal(pTemplate[i].pValue);
                }
            }
            return hKey;
        }


        /// <summary>
        /// mParam is copied into unmanaged memory only for the DigestInit call and released right
        /// after it.
        /// </summary>
        public void digestInit(uint mtype, byte[] mParam)
        {
            CK_MECHANISM mech = new CK_MECHANISM();
            mech.mechanism = mtype;
            if (mParam!=null)
            {
                mech.pParameter = KernelUtil.AllocHGlobal(mParam.Length);
                Marshal.Copy(mParam, 0, mech.pParameter, mParam.Length);
                mech.ulParameterLen = (uint)mParam.Length;
            }
            f.DigestInit( this.hSession, mech );
            KernelUtil.FreeHGlobal(mech.pParameter);
        }

        /// <summary>
        /// Sign and verify mechanisms here take no parameter; key is the handle of the key to sign
        /// or verify with.
        /// </summary>
        public void signInit(uint mtype, uint key)
        {
            CK_MECHANISM mech = new CK_MECHANISM();
            mech.mechanism = mtype;
            f.SignInit( this.hSession, mech, key );
        }

        public void verifyInit(uint mtype, uint key)
        {
            CK_MECHANISM mech = new CK_MECHANISM();
            mech.mechanism = mtype;
            f.VerifyInit( this.hSession, mech, key );
        }

        /// <summary>
        /// IV, when given, becomes the mechanism parameter and is freed once EncryptInit returns.
        /// This call starts either one-shot encrypt or the encryptUpdate/encryptFinal sequence.
        /// </summary>
        public void encryptInit(uint mtype, uint key, byte[] IV)
        {
            CK_MECHANISM mech = new CK_MECHANISM();
            mech.mechanism = mtype;
            if (IV != null)
            {
                mech.pParameter = KernelUtil.AllocHGlobal(IV.Length);
                Marshal.Copy(IV, 0, mech.pParameter, IV.Length);
                mech.ulParameterLen = (uint)IV.Length;
            }
            f.EncryptInit(this.hSession, mech, key);
            KernelUtil.FreeHGlobal(mech.pParameter);
        }

        /// <summary>
        /// Same parameter handling as encryptInit; it starts either decrypt or the
        /// decryptUpdate/decryptFinal sequence.
        /// </summary>
        public void decryptInit(uint mtype, uint key, byte[] IV)
        {
            CK_MECHANISM mech = new CK_MECHANISM();
            mech.mechanism = mtype;
            if (IV != null)
            {
                mech.pParameter = KernelUtil.AllocHGlobal(IV.Length);
                Marshal.Copy(IV, 0, mech.pParameter, IV.Length);
                mech.ulParameterLen = (uint)IV.Length;
            }
            f.DecryptInit(this.hSession, mech, key);
            KernelUtil.FreeHGlobal(mech.pParameter);
        }

        /// <summary>
        /// Dual-function update: needs both a digest and an encryption operation already started on
        /// this session, and returns the encrypted part.
        /// </summary>
        public void digestEncryptUpdate(byte[] part, out byte[] encpart )
        {
            encpart = f.DigestEncryptUpdate( this.hSession, part );
        }

        public void signEncryptUpdate(byte[] part, out byte[] encpart)
        {
            encpart = f.SignEncryptUpdate(this.hSession, part);
        }

        /// <summary>
        /// Decrypts a part and feeds the plaintext into the active digest; both operations must
        /// have been started.
        /// </summary>
        public void decryptDigestUpdate(byte[] part, out byte[] plainpart)
        {
            plainpart = f.DecryptDigestUpdate(this.hSession, part);
        }
        
        public void decryptVerifyUpdate(byte[] part, out byte[] plainpart)
        {
            plainpart = f.DecryptVerifyUpdate(this.hSession, part);
        }

        /// <summary>
        /// Multi-part digest: digestInit, any number of digestUpdate calls, then digestFinal, which
        /// ends the operation.
        /// </summary>
        public void digestUpdate(byte[] part)
        {
            f.DigestUpdate(this.hSession, part);
        }

        public void digestFinal(out byte[] pDigest)
        {
            pDigest = f.DigestFinal( this.hSession );
        }

        /// <summary>
        /// Single-call form after digestInit; it ends the operation, so it is not mixed with
        /// digestUpdate.
        /// </summary>
        public void digest( byte[] data, out byte[] pDigest )
        {
            pDigest = f.Digest(this.hSession, data);
        }

        /// <summary>
        /// Multi-part signing: signInit, any number of signUpdate calls, then signFinal.
        /// </summary>
        public void signUpdate(byte[] part)
        {
            f.SignUpdate(this.hSession, part);
        }

        public void signFinal(out byte[] pSignature)
        {
            pSignature = f.SignFinal(this.hSession);
        }

        public void sign(byte[] data, out byte[] pSignature)
        {
            pSignature = f.Sign(this.hSession, data);
        }

        public void verifyUpdate(byte[] part)
        {
            f.VerifyUpdate(this.hSession, part);
        }

        public void verifyFinal(byte[] pSignature)
        {
            f.VerifyFinal(this.hSession, pSignature);
        }

        public void verify(byte[] data, byte[] pSignature)
        {
            f.Verify(this.hSession, data, pSignature);
        }

        public void encryptUpdate(byte[] part, out byte[] encpart)
        {
            encpart = f.EncryptUpdate(this.hSession, part);
        }

        public void encryptFinal(out byte[] pLastPart)
        {
            pLastPart = f.EncryptFinal(this.hSession);
        }

        /// <summary>
        /// One-shot encryption after encryptInit; the whole input goes in this single call.
        /// </summary>
        public void encrypt(byte[] part, out byte[] encpart)
        {
            encpart = f.Encrypt(this.hSession, part);
        }

        public void decryptUpdate(byte[] part, out byte[] plainpart)
        {
            plainpart = f.DecryptUpdate(this.hSession, part);
        }

        public void decryptFinal(out byte[] pLastPart)
        {
            pLastPart = f.DecryptFinal(this.hSession);
        }

        /// <summary>
        /// One-shot decryption after decryptInit; the whole input goes in this single call.
        /// </summary>
        public void decrypt( byte[] part, out byte[] plainpart)
        {
            plainpart = f.Decrypt(this.hSession, part);
        }
        #endregion
    }
}
