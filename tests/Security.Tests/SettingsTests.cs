using System.Collections;
using System.IO;
using System.Linq;
using SecureMailConfiguration;
using Xunit;

namespace Security.Tests
{
    public class SettingsTests
    {
        static string TempFile()
        {
            return Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        }

        [Fact]
        public void ValuesSurviveSaveThenLoadAndHeaderLinesBecomeComments()
        {
            string file = TempFile();
            var settings = new SettingsFile(file);
            settings["SavePath"] = @"C:\Reports\in";
            settings["HttPopURL"] = "http://127.0.0.1:8080/pop.php?a=b";
            settings["Odd key"] = " lead#!\ttab\nline";
            settings.Add("Disabled", "0");
            settings.Add("Disabled", "1");
            settings.Save("Galvalor.Net Secure Email Configuration\n#Last Updated: now");

            string[] lines = File.ReadAllLines(file);
            Assert.Equal("#Galvalor.Net Secure Email Configuration", lines[0]);
            Assert.Equal("#Last Updated: now", lines[1]);

            var loaded = new SettingsFile(file);
            loaded.Load();
            Assert.Equal(@"C:\Reports\in", loaded["SavePath"]);
            Assert.Equal("http://127.0.0.1:8080/pop.php?a=b", loaded["HttPopURL"]);
            Assert.Equal(" lead#!\ttab\nline", loaded["Odd key"]);
            Assert.Equal("1", loaded["Disabled"]);
            Assert.Null(loaded["Missing"]);
            Assert.Equal(4, loaded.Cast<DictionaryEntry>().Count());
        }

        [Fact]
        public void LoadReadsJavaPropertiesForms()
        {
            string file = TempFile();
            File.WriteAllText(file, "! comment\n  Username : alice\nPassword=p\\u0041ss\nSavePath /tmp/a\\\n    /b\nUseInternalDownloader=TRUE\n");
            var settings = new SettingsFile(file);
            settings.Load();
            Assert.Equal("alice", settings["Username"]);
            Assert.Equal("pAss", settings["Password"]);
            Assert.Equal("/tmp/a/b", settings["SavePath"]);
            Assert.True(settings.ShouldUseInternalDownloader());
        }

        [Fact]
        public void MissingFileAndMissingSettingThrowUnstoredSettingException()
        {
            Assert.Throws<UnstoredSettingException>(() => new SettingsFile(TempFile()).Load());

            string file = TempFile();
            File.WriteAllText(file, "Username=alice\nBaseDir=/tmp\n");
            var settings = new SettingsFile(file);
            settings.Load();
            var ex = Assert.Throws<UnstoredSettingException>(() => settings.CheckSettings("Username|Password|BaseDir"));
            Assert.Contains("Password", ex.Message);
            Assert.False(settings.ShouldUseInternalDownloader());
        }

        [Fact]
        public void MultiUserParserSplitsEachEntryAtItsFirstColon()
        {
            var users = new MultiUserParser("bob:secret,carol:pa:ss").Cast<Hashtable>().ToList();
            Assert.Equal(2, users.Count);
            Assert.Equal("bob", users[0]["username"]);
            Assert.Equal("secret", users[0]["password"]);
            Assert.Equal("carol", users[1]["username"]);
            Assert.Equal("pa:ss", users[1]["password"]);
        }
    }
}
