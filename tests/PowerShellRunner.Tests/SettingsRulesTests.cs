/*
 * Tests IniFile and ValueProtector directly, without starting the program. They cover
 * case-insensitive matching with trimming, an empty result for a missing section, key or file, and
 * Base64 decoding of UTF-8 text.
 */
namespace PowerShellRunner.Tests
{
    using System;
    using System.IO;
    using System.Text;
    using Xunit;

    /// <summary>
    /// The rules of settings.ini that the load rests on.
    /// </summary>
    public class SettingsRulesTests
    {
        [Fact]
        public void IniFileMatchesNamesInTheirSectionWhateverTheCaseAndTrimsValues()
        {
            string path = Path.GetTempFileName();
            // The type under [Other] must not match, while "[ settings ]" with spaces and a
            // different case still counts as Settings.
            File.WriteAllText(path, "[Other]\ntype=horizon\n[ settings ]\n  TYPE =  Citrix  \n");
            IniFile iniFile = new IniFile(path);

            Assert.Equal("Citrix", iniFile.ReadValue("Settings", "type"));
            Assert.Equal(string.Empty, iniFile.ReadValue("Settings", "users"));
            Assert.Equal(string.Empty, iniFile.ReadValue("Missing", "type"));
            File.Delete(path);
            Assert.Equal(string.Empty, iniFile.ReadValue("Settings", "type"));
        }

        [Fact]
        public void PasswordIsTheBase64OfItsUtf8Bytes()
        {
            Assert.Equal("pä ss\"", ValueProtector.DeobfuscateValue(Convert.ToBase64String(Encoding.UTF8.GetBytes("pä ss\""))));
            Assert.Throws<FormatException>(() => ValueProtector.DeobfuscateValue("not base64!"));
        }
    }
}
