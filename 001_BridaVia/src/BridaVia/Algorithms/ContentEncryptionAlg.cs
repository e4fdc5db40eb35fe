/*
 * Abstract contract for a content encryption algorithm. Callers read its OID, encoded parameters,
 * key octets and key size, then pass data through encrypt or decrypt calls and end with the
 * matching Final call.
 */
using System.Security.Cryptography;

namespace BridaVia.Algorithms
{
    public abstract class ContentEncryptionAlg
    {
        public abstract string getOid();
        public abstract byte[] getParams();
        public abstract byte[] getKeyOctets();
        public abstract int getKeySize();
        /// <summary>
        /// One form of each operation takes a single buffer range and reports the output length
        /// through outSize. The other form writes into a separate output array at outdataPos and
        /// returns an int.
        /// </summary>
        public abstract void encrypt(byte[] data, int dataPos, int dataSize, out int outSize);
        public abstract void encryptFinal(byte[] data, int dataPos, int dataSize, out int outSize);
        public abstract void decrypt(byte[] data, int dataPos, int dataSize, out int outSize);
        public abstract void decryptFinal(byte[] data, int dataPos, int dataSize, out int outSize);

        public abstract int encrypt(byte[] indata, int indataPos, int indataSize, byte[] outdata, int outdataPos);
        public abstract int encryptFinal(byte[] indata, int indataPos, int indataSize, byte[] outdata, int outdataPos);
        public abstract int decrypt(byte[] indata, int indataPos, int indataSize, byte[] outdata, int outdataPos);
        public abstract int decryptFinal(byte[] indata, int indataPos, int indataSize, byte[] outdata, int outdataPos);

    }
}
