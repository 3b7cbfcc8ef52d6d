/*
 * Checks that UserDefault saves settings to the usercfg file in the folder named by PHONE_DATA,
 * encrypted through CryptoHelper. It also checks that a file left as plain JSON is read and then
 * rewritten encrypted. Each test points PHONE_DATA at a new temporary folder and clears
 * UserDefault.instance, so that Shared() builds a fresh instance reading from that folder.
 * Clearing it again before a read forces a reload from disk instead of the cached values.
 */
using System;
using System.IO;
using FormatConvert_Mobile;

namespace FormatConvert_Mobile.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void UserDefault_WritesTheSettingsFileEncryptedAndReadsItBack()
        {
            string dir = Path.Combine(Path.GetTempPath(), "fc-settings-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("PHONE_DATA", dir);
            UserDefault.instance = null;

            UserDefault.Shared().SetObject("account", "13800000000");
            // Flush writes the file, and the assertions below read it straight from disk.
            UserDefault.Shared().Flush();

            string file = PathManager.UserPathFile("usercfg");
            Assert.StartsWith(dir, file);
            string stored = File.ReadAllText(file);
            Assert.DoesNotContain("13800000000", stored);
            Assert.Contains("13800000000", CryptoHelper.Decrypt(stored));

            UserDefault.instance = null;
            Assert.Equal("13800000000", UserDefault.Shared().ObjectForKey("account"));
            // A key that was never stored returns the default passed in.
            Assert.Equal("none", UserDefault.Shared().ObjectForKey("loginType", "none"));
        }

        [Fact]
        public void UserDefault_RewritesAPlainSettingsFileEncrypted()
        {
            string dir = Path.Combine(Path.GetTempPath(), "fc-settings-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("PHONE_DATA", dir);
            // The plain file is written before the instance is cleared, so the new instance finds
            // it on its first load.
            File.WriteAllText(PathManager.UserPathFile("usercfg"), "{\"loginType\":\"device\"}");

            UserDefault.instance = null;
            Assert.Equal("device", UserDefault.Shared().ObjectForKey("loginType"));
            // After loading, the file holds the same JSON but now encrypted.
            Assert.Equal("{\"loginType\":\"device\"}", CryptoHelper.Decrypt(File.ReadAllText(PathManager.UserPathFile("usercfg"))));
        }
    }
}
