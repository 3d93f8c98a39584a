using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Logger;
using SecureMailConfiguration;
using SecureMailLib;
using SecureMailLib.sessions;
using Xunit;

namespace Security.Tests
{
    public class SendTests
    {
        class Recorder : IMessageSubscriber
        {
            public readonly List<string> Messages = new List<string>();
            public void HandleMessage(int level, string outputMessage) { Messages.Add(outputMessage); }
            public void HandleError(string outputMessage) { }
        }

        static List<string[]> Rows(string db)
        {
            var rows = new List<string[]>();
            using (var conn = new SQLiteConnection("URI=file:" + db))
            {
                conn.Open();
                var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT identifier, performed_date, provider, patient, exams, requester, received, received_time FROM hl7exports ORDER BY identifier";
                using (var reader = cmd.ExecuteReader())
                    while (reader.Read())
                        rows.Add(Enumerable.Range(0, 8).Select(i => reader[i].ToString()).ToArray());
            }
            return rows;
        }

        static string[] Subjects(SampleEnv env, string user)
        {
            string box = env.ServerPath("mailbox", user);
            return Directory.Exists(box) ? Directory.GetFiles(box).Select(f => File.ReadAllLines(f)[0]).ToArray() : new string[0];
        }

        static HttpopSession Session(SampleEnv env, string user, string password)
        {
            var settings = new SettingsFile(env.SecureCfg);
            settings.Load();
            return new HttpopSession((string)settings["HttPopURL"], user, password, env.Install,
                env.InstallPath("reports"), env.InstallPath("hl7ack"), 1, settings);
        }

        [Fact]
        public void StartSessionsSendsTheHL7ExportToBobAndTheOutboxAcksAndKeyToTheKeyMaster()
        {
            using (var env = new SampleEnv())
            {
                new SecureMailSession(env.SecureCfg, env.SequenceCfg).StartSessions().Wait();

                string export = File.ReadAllText(Path.Combine(SampleEnv.Repo, "stubs", "sample", "install", "hl7export", "ORU0001.hl7"));
                Assert.Equal(export, File.ReadAllText(env.InstallPath("reports_bob", "PM201.HL7")));
                Assert.Empty(Directory.GetFiles(env.InstallPath("hl7export")));
                var row = Rows(env.InstallPath("senthl7.db")).Single(r => r[0].StartsWith("~R.ORU0001."));
                Assert.Equal(new[] { "20261201100000", "Alice Clinic", "GREEN^Peter", "US Abdomen", "Dr Alice Jones", "0" }, row.Skip(1).Take(6));

                string[] keymaster = Subjects(env, "keymaster");
                Assert.Contains("Subject: OutBox Message - note.txt", keymaster);
                Assert.Contains("Subject: HL7 ACK - ACK0001.hl7", keymaster);
                Assert.Contains("Subject: OutBox Message - alice_public.asc", keymaster);
                Assert.Empty(Directory.GetFiles(env.InstallPath("outbox")));
                Assert.Empty(Directory.GetFiles(env.InstallPath("hl7ack")));
                Assert.Empty(Directory.GetFiles(env.ServerPath("mailbox", "alice")));
            }
        }

        [Fact]
        public void AFailedSendKeepsTheOutboxAndAckFiles()
        {
            using (var env = new SampleEnv())
            {
                var session = Session(env, "alice", "alicepass");
                env.StopServer();
                Assert.False(session.SendOutBoxMsgs().Result);
                Assert.False(session.SendHL7Acks().Result);
                Assert.True(File.Exists(env.InstallPath("outbox", "note.txt")));
                Assert.True(File.Exists(env.InstallPath("hl7ack", "ACK0001.hl7")));
            }
        }

        [Fact]
        public void ADisabledClientStaysDisabledAcrossRunsUntilAnEnableMessage()
        {
            using (var env = new SampleEnv())
            {
                File.WriteAllText(env.SecureCfg, File.ReadAllText(env.SecureCfg).Replace("MultipleUsers=bob:bobpass", "MultipleUsers=0"));
                File.WriteAllText(env.ServerPath("mailbox", "alice", "20"), "Subject: Disable client\nMessage-Id: <d@x>\nFrom: keymaster\n\nx\n");
                var secure = new SettingsFile(env.SecureCfg);

                for (int run = 0; run < 2; run++)
                {
                    new SecureMailSession(env.SecureCfg, env.SequenceCfg).StartSessions().Wait();
                    Assert.False(File.Exists(env.InstallPath("reports", "PM100.PIT")));
                    secure.Load();
                    Assert.Equal("1", secure["Disabled"]);
                }
                Assert.True(File.Exists(env.ServerPath("mailbox", "alice", "1")));

                File.WriteAllText(env.ServerPath("mailbox", "alice", "21"), "Subject: Enable client\nMessage-Id: <e@x>\nFrom: keymaster\n\nx\n");
                new SecureMailSession(env.SecureCfg, env.SequenceCfg).StartSessions().Wait();
                Assert.True(File.Exists(env.InstallPath("reports", "PM100.PIT")));
                secure.Load();
                Assert.Equal("0", secure["Disabled"]);
            }
        }

        [Fact]
        public void AReceiptForAnHL7RowMarksItReceivedAndAnyOtherReceiptFails()
        {
            using (var env = new SampleEnv())
            {
                var db = new Database(env.InstallPath("senthl7.db"));
                db.CreateRecord("~H.5001.20261201", "20261201", "Alice Clinic", "GREEN^Peter", "US Abdomen", "Dr Alice Jones");
                db.Close();
                File.WriteAllText(env.ServerPath("mailbox", "alice", "22"), File.ReadAllText(env.ServerPath("mailbox", "alice", "6")).Replace("<~H.PMS", "<~R.PMS"));

                new SecureMailSession(env.SecureCfg, env.SequenceCfg).StartSessions().Wait();

                var row = Rows(env.InstallPath("senthl7.db")).Single(r => r[0] == "~H.5001.20261201");
                Assert.Equal("1", row[6]);
                Assert.Equal("20261202093000", row[7]);
                string status = File.ReadAllText(env.ServerPath("status.log"));
                Assert.Contains("suid=6", status);
                Assert.Contains("fuid=22|Do no use Scheduler Service with report sender", status);
            }
        }

        [Fact]
        public void SendExportsKeepsAnUnknownProvidersFileFallsBackToTheFolderAndGivesEachSendItsOwnId()
        {
            using (var env = new SampleEnv())
            {
                string unknown = env.InstallPath("hl7export", "ORU0002.hl7");
                File.WriteAllText(unknown, "MSH|^~\\&|PMS1|Alice Clinic|RIS|NOWHERE|20261201||ORU^R01|2|P|2.3|\n");
                // No receiving facility: the folder's name is the provider. The same file name
                // sent twice in one pass gets an id each; a name with no extension is sent too.
                string folder = env.InstallPath("hl7export", "BOBCLINIC");
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, "ORU0001.hl7"), "MSH|^~\\&|PMS1|Alice Clinic|RIS||20261201||ORU^R01|3|P|2.3|\n");
                File.Copy(env.InstallPath("hl7export", "ORU0001.hl7"), env.InstallPath("hl7export", "ORU0003"));
                var session = Session(env, "alice", "alicepass");
                session.SendExports().Wait();

                Assert.Equal(new[] { unknown }, Directory.GetFiles(env.InstallPath("hl7export"), "*", SearchOption.AllDirectories));
                Assert.Contains("Unable to find provider: NOWHERE for HL7 Message: ORU0002.hl7", File.ReadAllText(env.InstallPath("lastrun_service.log")));
                Assert.Equal(2, Rows(env.InstallPath("senthl7.db")).Count(r => r[0].StartsWith("~R.ORU0001.")));
                Assert.Single(Rows(env.InstallPath("senthl7.db")), r => r[0].StartsWith("~R.ORU0003."));
                Assert.Equal(3, Subjects(env, "bob").Count(s => s == "Subject: PGP Encrypted HL7 Message"));
            }
        }

        [Fact]
        public void UnSubscribeToMessagersStopsTheMessages()
        {
            using (var env = new SampleEnv())
            {
                var mail = new SecureMailSession(env.SecureCfg, env.SequenceCfg);
                var recorder = new Recorder();
                mail.SubscribeToMessagers(recorder);
                mail.UnSubscribeToMessagers(recorder);
                mail.StartSessions().Wait();
                Assert.Empty(recorder.Messages);
            }
        }
    }
}
