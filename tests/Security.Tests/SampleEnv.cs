using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

// Settings, key rings and the process-wide HttpClient are shared, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    /// <summary>
    /// A copy of stubs/sample in a temp folder: the stand-in server on a free loopback port with
    /// its own copy of the data, and an install folder whose settings point at it.
    /// </summary>
    sealed class SampleEnv : IDisposable
    {
        public static readonly string Repo = FindRepo();
        public readonly string Root = Path.Combine(Path.GetTempPath(), "sectest-" + Path.GetRandomFileName());
        public readonly string Server;
        public readonly string Install;
        public readonly int Port;
        private readonly StubServer.StubServer mStub;

        public SampleEnv()
        {
            Server = Path.Combine(Root, "server");
            Install = Path.Combine(Root, "install");
            Copy(Path.Combine(Repo, "stubs", "sample", "server"), Server);
            Copy(Path.Combine(Repo, "stubs", "sample", "install"), Install);
            foreach (string dir in new[] { "outbox", "hl7ack", "hl7export", "spool", "bin" })
                Directory.CreateDirectory(Path.Combine(Install, dir));
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            File.WriteAllText(SecureCfg, File.ReadAllText(SecureCfg).Replace("@ROOT@", Install).Replace(":8085/", ":" + Port + "/"));
            mStub = new StubServer.StubServer(Server, Port);
            mStub.Start();
        }

        public string SecureCfg { get { return Path.Combine(Install, "secure.cfg"); } }
        public string SequenceCfg { get { return Path.Combine(Install, "sequence.cfg"); } }

        public string InstallPath(params string[] parts)
        {
            return Path.Combine(new[] { Install }.Concat(parts).ToArray());
        }

        public string ServerPath(params string[] parts)
        {
            return Path.Combine(new[] { Server }.Concat(parts).ToArray());
        }

        public static string Plain(string name)
        {
            return File.ReadAllText(Path.Combine(Repo, "stubs", "sample", "plain", name));
        }

        public void StopServer()
        {
            mStub.Stop();
        }

        public void Dispose()
        {
            mStub.Stop();
            // SecureMailSession keeps its log file name for the whole process.
            AppDomain.CurrentDomain.SetData("LogFile", null);
            try
            {
                Directory.Delete(Root, true);
            }
            catch (IOException)
            {
            }
        }

        private static void Copy(string from, string to)
        {
            foreach (string dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(dir.Replace(from, to));
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
                File.Copy(file, file.Replace(from, to));
        }

        private static string FindRepo()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "Security.sln")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            return dir;
        }
    }
}
