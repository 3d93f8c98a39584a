using System;
using System.IO;
using System.Text;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using SecureMailConfiguration;
using SecureMailLib;
using SecureMailLib.encryption;
using SecureMailLib.ReportMetaParsers;
using SecureMailLib.sessions;
using Xunit;

namespace Security.Tests
{
    /// <summary>Opens ProSession's protected export and subject rules to the tests.</summary>
    class ExportSession : ProSession
    {
        public ExportSession(string baseDir, string exportDir, int sequenceNum)
            : base(baseDir, exportDir, null, sequenceNum, "alice")
        {
        }

        public void Export(string content) { ExportFile("7", content, null); }
        public void Subject(string uid, string subject) { CheckSubject(uid, subject, "<" + uid + "@test>"); }
        public bool Bounced(string uid) { return mBounceHash.ContainsKey(uid); }
        public bool ToDelete(string uid) { return mDeleteHash.ContainsKey(uid); }
    }

    public class ReceiveTests
    {
        [Fact]
        public void StartSessionsExportsEachUsersReportsAndEmptiesTheMailboxes()
        {
            using (var env = new SampleEnv())
            {
                new SecureMailSession(env.SecureCfg, env.SequenceCfg, env.InstallPath("bin", "TALTALIXService.log")).StartSessions().Wait();

                Assert.Equal(SampleEnv.Plain("report.pit"), File.ReadAllText(env.InstallPath("reports", "PM100.PIT")));
                Assert.Equal(SampleEnv.Plain("result.hl7"), File.ReadAllText(env.InstallPath("reports_bob", "PM200.HL7")));
                var sequence = new SettingsFile(env.SequenceCfg);
                sequence.Load();
                Assert.Equal("101", sequence["SequenceNumber_alice"]);
                Assert.Equal("202", sequence["SequenceNumber_bob"]);
                Assert.Empty(Directory.GetFiles(env.ServerPath("mailbox", "alice")));
                Assert.Empty(Directory.GetFiles(env.ServerPath("mailbox", "bob")));
                Assert.True(File.Exists(env.ServerPath("bounced", "alice", "3")));
                string reportLog = File.ReadAllText(env.InstallPath("report.log"));
                Assert.Contains("Patient: SMITH, John~Test: CT Chest~Performed: 01/12/2026~Provider: Example Radiology~RunNumber: 42~Username: alice", reportLog);
                Assert.Contains("Referrer: Dr Bob Smith~Patient: BROWN^Mary~Test: XR Left Wrist", reportLog);
                Assert.Contains("wrong subject: 'Holiday opening hours'", File.ReadAllText(env.InstallPath("error_service.log")));
            }
        }

        [Fact]
        public void StartSessionsQueuesATakenNameAndFailsAMessageThatDoesNotDecrypt()
        {
            using (var env = new SampleEnv())
            {
                File.AppendAllText(env.SecureCfg, "SaveNameWithPatientDetails=1\n");
                Directory.CreateDirectory(env.InstallPath("reports"));
                File.WriteAllText(env.InstallPath("reports", "PM100 SMITH, John 01-12-2026 CT Chest.PIT"), "older");
                // bob's report is not encrypted to alice's key.
                File.Copy(env.ServerPath("mailbox", "bob", "2"), env.ServerPath("mailbox", "alice", "5"));
                // A report to alice whose ciphertext changed in transit: one byte of the report text.
                string sent = new BouncyCastleCrypt(null, null).Encrypt(File.ReadAllText(env.InstallPath("pgp", "alice_public.asc")), SampleEnv.Plain("report.pit"));
                var packets = new MemoryStream();
                PgpUtilities.GetDecoderStream(new MemoryStream(Encoding.ASCII.GetBytes(sent))).CopyTo(packets);
                byte[] altered = packets.ToArray();
                altered[altered.Length - 60] ^= 1;
                var armored = new MemoryStream();
                using (var armor = new ArmoredOutputStream(armored))
                    armor.Write(altered, 0, altered.Length);
                File.WriteAllText(env.ServerPath("mailbox", "alice", "7"), "Subject: pgp encrypted patient report\nMessage-Id: <t@x>\nFrom: radiology\n\n" + Encoding.ASCII.GetString(armored.ToArray()));

                new SecureMailSession(env.SecureCfg, env.SequenceCfg).StartSessions().Wait();

                Assert.Equal(SampleEnv.Plain("report.pit"), File.ReadAllText(env.InstallPath("spool", "PM100.PIT")));
                string status = File.ReadAllText(env.ServerPath("status.log"));
                Assert.Contains("quid=1|client: ", status);
                Assert.Contains("already exists [haven't imported for a while?]", status);
                Assert.Contains("fuid=5|Failed decryption", status);
                Assert.Contains("fuid=7|Failed decryption", status);
                Assert.Contains("baderror=", status);
                Assert.True(File.Exists(env.ServerPath("mailbox", "alice", "1")));
                Assert.True(File.Exists(env.InstallPath("reports_bob", "PM200 BROWN^Mary 20261201113000 XR Left Wrist.HL7")));
            }
        }

        [Fact]
        public void AWrongPasswordIsLoggedAndNothingIsListed()
        {
            using (var env = new SampleEnv())
            {
                var settings = new SettingsFile(env.SecureCfg);
                settings.Load();
                var session = new HttpopSession((string)settings["HttPopURL"], "alice", "wrong", env.Install,
                    env.InstallPath("reports"), env.InstallPath("hl7ack"), 1, settings);

                Assert.False(session.ListMessages().Result);
                Assert.True(session.DownloadMessages(0, true).Result);
                Assert.Equal(0, session.GetRemainingReportCount());
                Assert.Contains("Download error: Invalid username or password", File.ReadAllText(env.InstallPath("error_service.log")));
                Assert.Equal(4, Directory.GetFiles(env.ServerPath("mailbox", "alice")).Length);
            }
        }

        [Fact]
        public void ExportFileNamesByContentPatientDetailsAndForcedExtension()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            var session = new ExportSession(dir, dir, 5);
            session.Export(SampleEnv.Plain("report.pit"));
            session.Export(SampleEnv.Plain("result.hl7"));
            session.Export("plain text");
            // A taken name walks the sequence number on to the first free one.
            File.WriteAllText(Path.Combine(dir, "PM8.TXT"), "taken");
            session.Export("more text");
            session.SetPatientInfoAsFileName(true);
            session.Export(SampleEnv.Plain("report.pit"));
            session.SetForcedExtension("RPT");
            session.SetPatientInfoAsFileName(false);
            session.Export(SampleEnv.Plain("report.pit"));

            Assert.True(File.Exists(Path.Combine(dir, "PM5.PIT")));
            Assert.True(File.Exists(Path.Combine(dir, "PM6.HL7")));
            Assert.Equal("plain text", File.ReadAllText(Path.Combine(dir, "PM7.TXT")));
            Assert.Equal("more text", File.ReadAllText(Path.Combine(dir, "PM9.TXT")));
            Assert.True(File.Exists(Path.Combine(dir, "PM10 SMITH, John 01-12-2026 CT Chest.PIT")));
            Assert.True(File.Exists(Path.Combine(dir, "PM11.RPT")));
        }

        [Fact]
        public void ATakenPatientDetailsNameIsQueuedOrRefusedWhenTheQueueIsMissing()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            var session = new ExportSession(dir, dir, 3);
            session.SetPatientInfoAsFileName(true);
            string taken = Path.Combine(dir, "PM3 SMITH, John 01-12-2026 CT Chest.PIT");
            File.WriteAllText(taken, "older");

            var noQueue = Assert.Throws<SaveReportException>(() => session.Export(SampleEnv.Plain("report.pit")));
            Assert.Equal("server: " + Path.Combine(dir, "spool") + "/ is not present!", noQueue.Message);

            Directory.CreateDirectory(Path.Combine(dir, "spool"));
            File.WriteAllText(Path.Combine(dir, "PM4 SMITH, John 01-12-2026 CT Chest.PIT"), "older");
            var queued = Assert.Throws<SaveReportException>(() => session.Export(SampleEnv.Plain("report.pit")));
            Assert.StartsWith("client: " + Path.Combine(dir, "PM4 SMITH"), queued.Message);
            Assert.EndsWith("already exists [haven't imported for a while?]", queued.Message);
            Assert.Equal(SampleEnv.Plain("report.pit"), File.ReadAllText(Path.Combine(dir, "spool", "PM4.PIT")));
            Assert.Equal("older", File.ReadAllText(taken));
        }

        [Fact]
        public void CheckSubjectSortsMessagesByKind()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            var session = new ExportSession(dir, dir, 1);
            session.Subject("1", "PGP Encrypted Patient Report");
            session.Subject("2", "pgp encrypted hl7 message");
            session.Subject("3", "Report received");
            session.Subject("4", "Who am I");
            session.Subject("5", "Holiday opening hours");
            session.Subject("6", "Disable this client");
            Assert.True(session.IsDisabled());
            session.Subject("7", "Enable this client");

            Assert.Equal(3, session.GetRemainingReportCount());
            Assert.True(session.ToDelete("4"));
            Assert.True(session.Bounced("5"));
            Assert.False(session.Bounced("1"));
            Assert.True(session.ToDelete("6"));
            Assert.True(session.ToDelete("7"));
            Assert.False(session.Bounced("7"));
            Assert.False(session.IsDisabled());
        }

        [Fact]
        public void ParsersReadTheSampleReports()
        {
            var pit = new PitParser(SampleEnv.Plain("report.pit"));
            Assert.Equal("Example Radiology", pit.getProvider());
            Assert.Equal("SMITH, John", pit.getPatient());
            Assert.Equal("Dr Alice Jones", pit.getReferrer());
            Assert.Equal("01/12/2026", pit.getPerformedDate());
            Assert.Equal("CT Chest", pit.getTestName());
            Assert.Equal(42, pit.getRunNumber());

            var hl7 = new HL7Parser(SampleEnv.Plain("result.hl7"));
            Assert.Equal("Example Radiology", hl7.getProvider());
            Assert.Equal("BOBCLINIC", hl7.getReceiver());
            Assert.Equal("BROWN^Mary", hl7.getPatient());
            Assert.Equal("Dr Bob Smith", hl7.getReferrer());
            Assert.Equal("20261201113000", hl7.getPerformedDate());
            Assert.Equal("XR Left Wrist", hl7.getTestName());
            Assert.Equal("unknown", new HL7Parser("MSH|^~\\&|RADS|Example Radiology|RIS||x|").getReceiver());
        }
    }
}
