/*
 * Gives KeyStoreFactory data that is no key file it reads, both as a file path and as raw bytes.
 * It also names a key file through a query string.
 */
using System.Linq;
using BridaVia;
using BridaVia.KeyStores;
using Xunit;

namespace Security.Tests.KeyStores
{
    // KeyStoreFactory refuses what is no key file it knows
    public class FactoryTests
    {
        [Theory]
        [InlineData("text")]
        [InlineData("certificate")]
        [InlineData("zs2 header")]
        public void DataOfNoKnownFormatIsRefused(string kind)
        {
            // The zs2 case opens with the "QL" marker, but its first little-endian length field
            // reads 0x0000FFFF, which is 65535, far beyond the eight bytes that follow.
            byte[] data = kind == "text" ? Enumerable.Repeat((byte)'A', 200).ToArray()
                : kind == "certificate" ? KeyFiles.Ca.getEncoded()
                : new byte[] { 0x51, 0x4C, 0xFF, 0xFF, 0, 0, 1, 2, 3, 4, 5, 6 };
            KeyStoreFactory f = new KeyStoreFactory(KeyFiles.Algs);
            Assert.Equal("unrecognized", Assert.Throws<KeyStoreNotFoundException>(() => f.openKeyFile(KeyFiles.Write(data, "key.bin"))).Message);
            Assert.Equal("unrecognized", Assert.Throws<KeyStoreNotFoundException>(() => f.openKeyData(data)).Message);
        }

        // the program may name a key file as "?KS=FILE&name=..."; other stores than FILE and PKCS11 are refused
        [Fact]
        public void QueryFormNamesTheFile()
        {
            KeyStoreFactory f = new KeyStoreFactory(KeyFiles.Algs);
            string file = KeyFiles.Write(KeyFiles.Zs2(KeyFiles.DstuKey(), "secret-1", false), "key.zs2");
            // The lower-case ks key, placed after name, is still accepted.
            Assert.IsType<KeyStoreZS2>(f.openKeyFile("?name=" + file + "&ks=FILE"));
            // An unsupported store type surfaces as a KeyStoreNotFoundException that wraps a
            // DsInvalidParamException.
            Assert.IsType<DsInvalidParamException>(Assert.Throws<KeyStoreNotFoundException>(() => f.openKeyFile("?KS=CARD&name=" + file)).InnerException);
        }
    }
}
