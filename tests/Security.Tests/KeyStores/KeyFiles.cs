using System;
using System.IO;

namespace Security.Tests.KeyStores
{
    // key files and certificate folders the tests make, under one temporary folder
    internal static class KeyFiles
    {
        static readonly string Root = Directory.CreateTempSubdirectory("keystores-").FullName;

        internal static string Folder()
        {
            return Directory.CreateDirectory(Path.Combine(Root, Guid.NewGuid().ToString("N"))).FullName;
        }

        internal static string Write(byte[] data, string name)
        {
            string file = Path.Combine(Folder(), name);
            File.WriteAllBytes(file, data);
            return file;
        }
    }
}
