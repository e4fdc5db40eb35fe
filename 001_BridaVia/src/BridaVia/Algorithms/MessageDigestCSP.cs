/*
 * Adapts a .NET HashAlgorithm to the MessageDigestAlg interface. The update calls stream data
 * through TransformBlock with no output buffer, and getDigest finalizes, reads the hash and
 * reinitializes the hasher so the same instance can hash the next message.
 */
namespace BridaVia.Algorithms
{
    using System.Security.Cryptography;

    class MessageDigestCSP : MessageDigestAlg
    {
        private string oid;
        private HashAlgorithm h;
        private int blockSize;
        static byte[] emptyBlock = new byte[1];

        public MessageDigestCSP(string oid, HashAlgorithm hasher, int blockSize)
        {
            this.oid = oid;
            this.h = hasher;
            this.blockSize = blockSize;
        }

        public override string getOid()
        {
            return oid;
        }

        public override byte[] getParams()
        {
            // Bytes 05 00 are the DER encoding of ASN.1 NULL, returned as the digest's parameters.
            return new byte[2] { 5, 0 };
        }

        public override int getBlockSize()
        {
            return blockSize;
        }

        public override void update(byte[] data)
        {
            h.TransformBlock(data, 0, data.Length, null, 0);
        }

        public override void update(byte[] data, int ofs, int len)
        {
            h.TransformBlock(data, ofs, len, null, 0);
        }

        public override byte[] getDigest()
        {
            // A zero-length final block only ends the stream, because all data was already fed
            // through update.
            h.TransformFinalBlock(emptyBlock, 0, 0);
            byte[] res = h.Hash;
            h.Initialize();

            return res;
        }
    }
}
