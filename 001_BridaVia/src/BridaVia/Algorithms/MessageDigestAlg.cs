/*
 * Contract shared by the MAC classes: data goes in through update, the result comes from
 * getDigest, and OID, parameters and block size can be queried.
 */
namespace BridaVia.Algorithms
{
    public abstract class MessageDigestAlg
    {
        public abstract string getOid();
        public abstract byte[]  getParams();
        public abstract int getBlockSize();
        public abstract void update(byte[] data);
        public abstract void update(byte[] data, int ofs, int len);
        public abstract byte[] getDigest();
    }
}
