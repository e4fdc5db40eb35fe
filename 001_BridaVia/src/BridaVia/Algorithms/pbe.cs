/*
 * Derives key material from a password, salt and iteration count with a block-based digest
 * construction, then wraps it as either a MAC or a cipher for one password-based algorithm
 * identifier. The constructor runs genPbKdf1 once or twice and keeps only the resulting HMAC or
 * encryption object, plus the salt and iteration count. getParams later re-encodes the salt and
 * iteration count. After construction, exactly one of getEncryptor and getDigester returns a
 * non-null object.
 */
using System;
using System.Text;

namespace BridaVia.Algorithms
{
    internal class PasswordBasedPBES1 : PasswordBasedAlg
    {
        private string oid;
        private byte[] salt;
        private int iterations;
        private ContentEncryptionAlg encryptor;
        private MessageDigestAlg digester;

        /// <summary>
        /// Builds D, which is len copies of diverser, and I, which is one salt block followed by
        /// password blocks. Each round hashes D and then I, rehashes the digest repeats-1 more
        /// times, and appends the result. It then adds the digest plus one into every block of I,
        /// so the next round hashes different input.
        /// </summary>
        internal byte[] genPbKdf1(
                string password, 
                MessageDigestAlg dg, 
                byte diverser,
                byte[] salt, 
                int repeats,
                CryptoAlgorithmFactory algs) 
        {
            int len = dg.getBlockSize();
            byte[] diverData = new byte[len];
            byte[] pass = Encoding.BigEndianUnicode.GetBytes(password);

            int p;

            for (p = 0; p < len; p++)
            {
                diverData[p] = diverser;
            }

            // Rounds pass.Length + 2 up to a multiple of len; for a 4-byte password and len 64,
            // (4+2+63)/64*64 = 64.
            int passLen = ((pass.Length + 2 + len - 1) / len) * len;
            byte[] i = new byte[len + passLen];

            for (p = 0; p < len; p++)
            {
                // Exactly one block of salt is used, repeated cyclically, so a 3-byte salt fills
                // the block as s0 s1 s2 s0 s1 ....
                i[p] = salt[p % salt.Length];
            }

            for (p = 0; p < passLen; p++)
            {
                // Positions where k equals pass.Length or pass.Length+1 stay zero, which forms a
                // two-byte terminator. A 4-byte password therefore repeats with period 6 as p0 p1
                // p2 p3 0 0 p0 .... An empty password leaves the whole region zero.
                int k = p % (pass.Length + 2);
                if (k < pass.Length)
                {
                    i[len + p] = pass[k];
                }
            }

            byte[] retval = null;
            // Only diverser 1 loops, and it stops once 32 bytes are collected: a 20-byte digest
            // needs two rounds (40 bytes) and a 32-byte digest needs one. Diversers 2 and 3 return
            // a single digest.
            do
            {
                dg.update(diverData);
                dg.update(i);
                byte[] b = dg.getDigest();

                for (int x = 1; x < repeats; x++)
                {
                    dg.update(b);
                    b = dg.getDigest();
                }

                if (retval == null)
                {
                    retval = b;
                }
                else
                {
                    Array.Resize(ref retval, retval.Length + b.Length);
                    Array.Copy(b, 0, retval, retval.Length - b.Length, b.Length);
                }

                // Adds B + 1 to the first block as a big-endian number, where B is the digest
                // repeated to len bytes. The carry s is at most 511 before each shift, and the
                // final carry is dropped, so the block wraps around.
                UInt32 s = 1;
                for (int j = len - 1; j >= 0; j--)
                {
                    s += i[j];
                    s += b[j % b.Length];
                    i[j] = (byte)s;
                    s >>= 8;
                }
                for (int blk = len; blk < i.Length; blk += len)
                {
                    s = 1;
                    for (int j = len - 1; j >= 0; j--)
                    {
                        s += i[blk + j];
                        s += b[j % b.Length];
                        i[blk + j] = (byte)s;
                        s >>= 8;
                    }
                }
            } while (diverser == 1 && retval.Length < 32);

            Array.Clear(pass, 0, pass.Length);
            return retval;
        }

        public PasswordBasedPBES1(string password, string oid, MessageDigestAlg digestAlg,
            byte[] salt, int iterations,
            CryptoAlgorithmFactory algs)
        {

            this.oid = oid;
            this.salt = salt;
            this.iterations = iterations;

            // When the identifier equals the digest's own OID, the scheme is a MAC: the diverser-3
            // key feeds an HMAC and encryptor stays null. Otherwise the key comes from diverser 1,
            // IV bytes come from diverser 2, and digester stays null.
            if (oid.Equals(digestAlg.getOid()))
            {
                byte[] key = genPbKdf1(password, digestAlg, 3, salt, iterations, algs);
                digester = algs.getHmacAlg(oid, null, key);
            }
            else
            {
                byte[] key = genPbKdf1(password, digestAlg, 1, salt, iterations, algs);
                byte[] halfIv = genPbKdf1(password, digestAlg, 2, salt, iterations, algs);
                // The ten-byte IV holds the fixed bytes 4 and 8, followed by the first eight bytes
                // of the diverser-2 output, so that output must be at least eight bytes long.
                byte[] iv = new byte[10];
                Array.Copy(halfIv, 0, iv, 2, 8);
                iv[0] = 4;
                iv[1] = 8;
                encryptor = algs.getEncryptionAlg(oid, iv, key);
            }

            digestAlg = null;
        }

        public override string getOid()
        {
            return oid;
        }

        public override byte[] getParams()
        {
            // Produces a SEQUENCE holding the salt as an OCTET STRING and the iteration count as
            // an INTEGER.
            DerEncoder enc = new DerEncoder();
            enc.SeqBegin();
            enc.addOctets(salt);
            enc.addInteger(iterations);
            enc.SeqEnd();
            return enc.getEncoded();
        }

        public override byte[] getSalt()
        {
            return salt;
        }

        public override int getIterations()
        {
            return iterations;
        }

        public override string getKdf2PrfOid()
        {
            return null;
        }

        public override string getPbe2EncOid()
        {
            return null;
        }

        public override ContentEncryptionAlg getEncryptor()
        {
            return encryptor;
        }

        public override MessageDigestAlg getDigester()
        {
            return digester;
        }
    }
}
