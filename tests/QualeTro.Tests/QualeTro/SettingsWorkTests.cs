/*
 * Checks that SettingsWork saves its configuration to an XML file under the application-data
 * folder, reads it back, and refuses a file that lacks the host. The constructor points
 * XDG_CONFIG_HOME at a fresh temporary folder and Dispose restores it, so each test starts with no
 * saved file.
 */
using System;
using System.IO;
using EltaRio;
using Xunit;

namespace Security.Tests.QualeTro
{
    /// <summary> QualeTro.xml under ApplicationData, pointed at a temporary folder (XDG_CONFIG_HOME on Linux). </summary>
    public class SettingsWorkTests : IDisposable
    {
        /// <summary>
        /// A GUID per test instance keeps separate runs from sharing a folder; Dispose deletes the
        /// folder recursively.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "qt-settings-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Read before the constructor changes it. It may be null, and setting null back removes
        /// the variable.
        /// </summary>
        readonly string saved = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        public SettingsWorkTests()
        {
            // SettingsWork adds @"\Avtor\QualeTro\..." to ApplicationData: on Linux these are names inside dir
            Directory.CreateDirectory(Path.Combine(dir, "cfg"));
            // The variable is process-wide, so it must be set before any SettingsWork is created.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(dir, "cfg"));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", saved);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void SavedSettingsLoadBack()
        {
            var work = new SettingsWork();
            Assert.True(work.LoadConfig());
            // With no file present yet, the load still succeeds and gives port 8084.
            Assert.Equal("8084", work.Config.WebApiPort);
            work.Config.WebApiHost = "127.0.0.1";
            work.Config.WebApiPort = "5080";
            work.Config.TSPServerUrl = "http://127.0.0.1:5080/tsp";
            work.Config.CanBlock = "True";
            work.Config.ReqSecondCert = false;
            work.SaveConfig();

            // A second instance can only read from disk, so these asserts prove a real round trip.
            var again = new SettingsWork();
            Assert.True(again.LoadConfig());
            Assert.Equal("127.0.0.1", again.Config.WebApiHost);
            Assert.Equal("5080", again.Config.WebApiPort);
            Assert.Equal("http://127.0.0.1:5080/tsp", again.Config.TSPServerUrl);
            // CanBlock was saved as the string "True" and comes back through the bool bCanBlock.
            // bCanReissue was never set, so it stays false.
            Assert.True(again.Config.bCanBlock);
            Assert.False(again.Config.bCanReissue);
            Assert.False(again.Config.ReqSecondCert);
            Assert.Equal(work.Config.PfxDirPath, again.Config.PfxDirPath);
        }

        [Fact]
        public void FileWithoutHostIsRefused()
        {
            var work = new SettingsWork();
            Assert.True(work.LoadConfig());
            // The path is built by plain concatenation, so on Linux the backslashes stay inside a
            // single file name.
            string file = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Avtor\QualeTro\QualeTro.xml";
            // An empty host element makes LoadConfig return false.
            File.WriteAllText(file, "<Settings><WebApiHost></WebApiHost></Settings>");
            Assert.False(new SettingsWork().LoadConfig());
            // without the element the host can't be written back: the file stays as it was
            File.WriteAllText(file, "<Settings><WebApiPort>5080</WebApiPort></Settings>");
            // ThrowsAny also accepts exceptions derived from InvalidOperationException.
            Assert.ThrowsAny<InvalidOperationException>(() => new SettingsWork().LoadConfig());
            Assert.Equal("<Settings><WebApiPort>5080</WebApiPort></Settings>", File.ReadAllText(file));
        }
    }
}
