using System;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json.Linq;
using Updater;
using Xunit;

namespace Security.Tests
{
    public class UpdateTests
    {
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        static readonly string Lib = Path.Combine(Bin, "..", "lib");
        static readonly string Updates = Path.Combine(Bin, "..", "updates");
        const string OldSha = "54b75693b072c8794dbf741d72b0d67db31edf6b";
        const string NewSha = "7ae7aa59d72a71b5068b7fa4ad6128d9532d3345";

        static UpdateFile File(string name, string sha, string type = "lib", bool replace = true)
        {
            return new UpdateFile
            {
                ShaSum = sha,
                UpdateFileInfo = new UpdateFileInfo { FileType = type, FileName = name, RequiresReplacement = replace }
            };
        }

        static string Installed(string name)
        {
            Directory.CreateDirectory(Lib);
            string path = Path.Combine(Lib, name);
            System.IO.File.WriteAllText(path, "library build 1\n");
            return path;
        }

        [Fact]
        public void CheckForUpdatesRefusesAnUnverifiableUpdateAndUploadsTheLog()
        {
            using (var env = new SampleEnv())
            {
                foreach (string file in Directory.GetFiles(Path.Combine(SampleEnv.Repo, "install", "bin")))
                    System.IO.File.Copy(file, env.InstallPath("bin", Path.GetFileName(file)));
                System.IO.File.Copy(Path.Combine(SampleEnv.Repo, "stubs", "sample", "updates", "bad-signature.json"), env.ServerPath("updates", "alice.json"));

                // Started from another folder: the program still finds the install's settings.
                var start = new ProcessStartInfo("mono", env.InstallPath("bin", "CheckForUpdates.exe")) { UseShellExecute = false, WorkingDirectory = env.Root };
                start.EnvironmentVariables["MONO_IOMAP"] = "all";
                Process.Start(start).WaitForExit();

                Assert.Equal(System.IO.File.ReadAllText(Path.Combine(SampleEnv.Repo, "stubs", "sample", "install", "lib", "SampleLib.dll")), System.IO.File.ReadAllText(env.InstallPath("lib", "SampleLib.dll")));
                Assert.False(System.IO.File.Exists(env.InstallPath("updates", NewSha)));
                var log = JObject.Parse(System.IO.File.ReadAllText(env.ServerPath("updates", "logs", "alice.json")));
                Assert.False((bool)log["success"]);
                Assert.Contains("FAILS PGP VERIFICATION", (string)log["log"]);
                Assert.Contains("Update has been flagged as a failure", (string)log["log"]);
            }
        }

        [Fact]
        public void ShouldUpdateOnlyAMissingOrChangedBinOrLibFileThatMayBeReplaced()
        {
            string same = Installed("Same.dll");
            Assert.True(File("Missing.dll", NewSha).ShouldUpdate());
            Assert.False(File("Same.dll", OldSha.ToUpper()).ShouldUpdate());
            Assert.False(File("Same.dll", NewSha, replace: false).ShouldUpdate());
            Assert.False(File("Same.dll", NewSha, type: "doc").ShouldUpdate());
            Assert.True(File("Same.dll", NewSha).ShouldUpdate());
            // A running binary can still be hashed; a file that cannot be read at all is left
            // alone, as it has no hash to name its backup.
            using (new FileStream(same, FileMode.Open, FileAccess.Read, FileShare.Read))
                Assert.True(File("Same.dll", NewSha).ShouldUpdate());
            using (new FileStream(same, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                Assert.False(File("Same.dll", NewSha).ShouldUpdate());
        }

        [Fact]
        public void PerformUpdateKeepsABackupThatRollbackRestoresAndMarkSuccessfulRemoves()
        {
            Directory.CreateDirectory(Updates);
            foreach (bool rollback in new[] { true, false })
            {
                string installed = Installed("Moved.dll");
                string backup = installed + "." + OldSha;
                var update = File("Moved.dll", NewSha);
                Assert.True(update.ShouldUpdate());
                System.IO.File.WriteAllText(Path.Combine(Updates, NewSha), "library build 2\n");

                update.PerformUpdate();
                Assert.True(update.HasUpdated());
                Assert.Equal("library build 2\n", System.IO.File.ReadAllText(installed));
                Assert.Equal("library build 1\n", System.IO.File.ReadAllText(backup));

                if (rollback)
                {
                    update.RollbackUpdate();
                    Assert.Equal("library build 1\n", System.IO.File.ReadAllText(installed));
                }
                else
                {
                    update.MarkSuccessful();
                    Assert.Equal("library build 2\n", System.IO.File.ReadAllText(installed));
                }
                Assert.False(System.IO.File.Exists(backup));
            }
        }

        [Fact]
        public void DownloadUpdateFailsAndDeletesAFileWhoseShaDiffers()
        {
            using (var env = new SampleEnv())
            {
                const string badSha = "0000000000000000000000000000000000000bad";
                var update = File("Other.dll", badSha);
                update.DownloadUpdate("http://127.0.0.1:" + env.Port + "/update/files").Wait();
                Assert.True(update.CheckFailure());
                Assert.False(System.IO.File.Exists(Path.Combine(Updates, badSha)));
            }
        }
    }
}
