/*
 * Implements password-based protection in the PBES2 style. A constructor either parses DER-encoded
 * PBES2 parameters or takes the salt, iteration count and OIDs directly. It then derives a key
 * from the password with the PBKDF2 routine genPbKdf2 and asks the algorithm factory for a keyed
 * encryptor or MAC. Each constructor first gets the algorithm unkeyed, or with a placeholder key,
 * only to learn how many bytes to derive. It then gets the algorithm again with the derived key
 * and wipes that key. getParams re-encodes the stored values, and the getters return them along
 * with the keyed algorithm.
 */
using System;
using System.Text;
using BridaVia.Algorithms;

namespace BridaVia.Algorithms
{
    class PasswordBasedPBES2 : PasswordBasedAlg
    {
        private String oid;
        private String prfOid;
        private String encOid;
        private byte[] encParam;
        private byte[] salt;
        private int iterations;
        /// <summary>
        /// Set only when oid ends in 13, while digester is set only when oid ends in 14; the other
        /// one stays null.
        /// </summary>
        private ContentEncryptionAlg encryptor;
        private MessageDigestAlg digester;

        // generate pbeKey for pbKdf2
        protected byte[] genPbKdf2(String password, CryptoAlgorithmFactory algs, int dSize)
        {
            byte[] pwdBytes = System.Text.Encoding.UTF8.GetBytes(password); // UTF8 encoding of password

            // One HMAC keyed with the password bytes serves every block and every iteration, so
            // each getDigest must leave it ready for a new message under the same key.
            MessageDigestAlg digester = algs.getHmacAlg(this.prfOid, null, pwdBytes);
            byte[] dk = null;
            // The PBKDF2 block index is four big-endian bytes and is incremented before use, so
            // the first block uses 00 00 00 01.
            byte[] i = new byte[4];

            do
            {
                i[3]++;

                digester.update(salt);
                digester.update(i);
                byte[] t = digester.getDigest();
                // output starts as U1 and aliases that array. Because t is reassigned to each new
                // digest, output builds up U1 xor U2 xor … in place; with iterations of 1 or less
                // it stays U1.
                byte[] output = t;
                for (int j = 1; j < iterations; j++)
                {
                    // U2, U3, ... UC
                    digester.update(t);
                    t = digester.getDigest();

                    for (int k = 0; k < t.Length; k++)
                    {
                        output[k] ^= t[k];
                    }
                }

                if (dk == null)
                {
                    dk = output;
                }
                else
                {
                    // Blocks are appended in index order.
                    System.Array.Resize(ref dk, dk.Length + output.Length);
                    System.Array.Copy(output, 0, dk, dk.Length - output.Length, output.Length);
                }

            } while (dk.Length < dSize);

            // Wipes the UTF-8 copy of the password; the password string and the returned dk are
            // not cleared here.
            Array.Clear(pwdBytes, 0, pwdBytes.Length);

            return dk;
        }
        public PasswordBasedPBES2(String password, String oid, byte[] param, CryptoAlgorithmFactory algs)
        {
            this.oid = oid;

            String pbes2Id;
            // The key derivation OID must be id-PBKDF2; a missing or different OID throws.
            Ddec.DerGetElementOid(param, "SSD", out pbes2Id);

            if (pbes2Id == null || !pbes2Id.Equals("1.2.840.113549.1.5.12"))
            {
                throw new DsAlgorithmException("unknown PbeKdf");
            }

            // When no PRF is encoded, the default OID below is used.
            Ddec.DerGetElementOid(param, "SSd SqioiSD", out this.prfOid);
            if (this.prfOid == null)
            {
                this.prfOid = "1.3.6.1.5.5.8.1.2"; // default alg
            }

            Ddec.DerGetElementBuf(param, "SSd SQ", out this.salt);
            // A nonzero return means the iteration count could not be read; the salt and the
            // encryption OID get no such check.
            if (Ddec.DerGetElementInt(param, "SSd SqI", out this.iterations) != 0)
            {
                throw new DsDataCorruptedException("kdf2");
            }

            Ddec.DerGetElementOid(param, "SsSD", out this.encOid);
            Ddec.DerGetElementBuf(param, "SsSdx", out this.encParam);


            // Only the ending of oid is tested: 13 (as in id-PBES2) builds an encryptor, 14 (as in
            // id-PBMAC1) builds a MAC, and any other oid leaves both null.
            if (this.oid.EndsWith("13"))
            {
                // The 64-byte zero key only lets the factory build the algorithm so that its key
                // size can be read. If the factory returns null, encryptor stays null and no error
                // is raised.
                byte[] dummy = new byte[64];
                this.encryptor = algs.getEncryptionAlg(this.encOid, null, dummy);

                if (this.encryptor != null)
                {
                    // The derived buffer can be longer than the key size (see genPbKdf2) and is
                    // passed on unchanged.
                    dummy = this.genPbKdf2(password, algs, this.encryptor.getKeySize());
                    this.encryptor = algs.getEncryptionAlg(this.encOid, this.encParam, dummy);
                    Array.Clear(dummy, 0, dummy.Length);
                }
            }
            if (this.oid.EndsWith("14"))
            {
                byte[] dummy = new byte[64];
                this.digester = algs.getMacingAlg(this.encOid, null, dummy);

                if (this.digester != null)
                {
                    // For a MAC, the derived length is the digester's block size rather than a key
                    // size.
                    dummy = this.genPbKdf2(password, algs, this.digester.getBlockSize());
                    this.digester = algs.getMacingAlg(this.encOid, this.encParam, dummy);
                    Array.Clear(dummy, 0, dummy.Length);
                }
            }
        }
        public PasswordBasedPBES2(String password, String oid, byte[] salt, int iterations, String kdf2PrfOid, String pbe2EncOid, CryptolibAlgFactory algs)
        {
            this.oid = oid;
            this.salt = salt;
            this.iterations = iterations;
            this.prfOid = kdf2PrfOid;
            this.encOid = pbe2EncOid;

            if (this.oid.EndsWith("13"))
            {
                // The algorithm is built with no parameters and no key, and its own parameters
                // become encParam so that getParams can encode them.
                this.encryptor = algs.getEncryptionAlg(this.encOid, null, null);

                if (this.encryptor != null)
                {
                    this.encParam = this.encryptor.getParams();
                    byte[] dummy = this.genPbKdf2(password, algs, this.encryptor.getKeySize());
                    this.encryptor = algs.getEncryptionAlg(this.encOid, this.encParam, dummy);
                    Array.Clear(dummy, 0, dummy.Length);
                }
            }
            if (this.oid.EndsWith("14"))
            {
                this.digester = algs.getMacingAlg(this.encOid, null, null);

                if (this.digester != null)
                {
                    this.encParam = this.digester.getParams();
                    byte[] dummy = this.genPbKdf2(password, algs, this.digester.getBlockSize());
                    this.digester = algs.getMacingAlg(this.encOid, this.encParam, dummy);
                    Array.Clear(dummy, 0, dummy.Length);
                }
            }
        }

        public override String getOid()
        {
            return this.oid;
        }

        /// <summary>
        /// Encodes only PBES2-params, not this.oid: the id-PBKDF2 block holds the salt, the
        /// iterations and the PRF with NULL parameters, followed by the encryption OID and its
        /// parameters. The PRF is written even when it is the default, and no key length field is
        /// written.
        /// </summary>
        public override byte[] getParams()
        {
            DerEncoder enc = new DerEncoder();
            enc.SeqBegin();
            enc.SeqBegin(); enc.addOid("1.2.840.113549.1.5.12");
            enc.SeqBegin(); // parameters
            enc.addOctets(this.salt);
            enc.addInteger(this.iterations);
            enc.SeqBegin();   // key derivation
            enc.addOid(this.prfOid); enc.addNull();
            enc.SeqEnd();
            enc.SeqEnd();
            enc.SeqEnd();
            enc.SeqBegin(); // encryption 
            enc.addOid(this.encOid);
            enc.addDerParams(this.encParam);
            enc.SeqEnd();
            enc.SeqEnd();
            return enc.getEncoded();
        }

        /// <summary>
        /// Returns the stored array itself, so changes the caller makes reach this object.
        /// </summary>
        public override byte[] getSalt()
        {
            return this.salt;
        }

        public override int getIterations()
        {
            return this.iterations;
        }

        public override String getKdf2PrfOid()
        {
            return this.prfOid;
        }

        public override String getPbe2EncOid()
        {
            return this.encOid;
        }

        public override ContentEncryptionAlg getEncryptor()
        {
            return this.encryptor;
        }

        public override MessageDigestAlg getDigester()
        {
            return this.digester;
        }
    }
}
