// STAND-IN: this program is not the vendor's server. It stands in, on 127.0.0.1 only, for the
// HTTPop mail server (pop.php) and the update server that the client talks to, written from what
// HttpopSession and UpdateChecker send and read. Everything lives in the data folder given on
// the command line:
//   users                  user=password lines
//   providers              provider=user lines (provider lookup, "pl")
//   keys/<user>.asc        each user's armored public key ("mk")
//   mailbox/<user>/<uid>   one message a file: Subject:, Message-Id:, From: lines, a blank line,
//                          then the body; bounced messages move to bounced/<user>/
//   status.log             what each status post ("ms") reported
//   updates/<user>.json    the update manifest kept for a user; "{server}" in it becomes
//                          http://127.0.0.1:<port>
//   updates/files/<sha>    update files, served under /update/files/<sha>
//   updates/logs/<user>.json  the last update log posted by that user
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace StubServer
{
    public class StubServer
    {
        private readonly string mDataDir;
        private readonly int mPort;
        private readonly HttpListener mListener = new HttpListener();

        public StubServer(string dataDir, int port)
        {
            mDataDir = Path.GetFullPath(dataDir);
            mPort = port;
            mListener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
        }

        static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: StubServer.exe <data folder> <port>");
                Environment.Exit(2);
            }
            new StubServer(args[0], int.Parse(args[1])).Start();
            Console.WriteLine("StubServer listening on http://127.0.0.1:{0}/ with data in {1}", args[1], args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            mListener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            mListener.Close();
        }

        private void Serve()
        {
            while (mListener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = mListener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    Handle(context);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e);
                    Reply(context, 500, e.Message);
                }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();

            if (path.EndsWith("/pop.php") && context.Request.HttpMethod == "POST")
            {
                HandlePop(context, ParseForm(body));
                return;
            }
            const string updateApi = "/update/api/dotnet/";
            if (path.StartsWith(updateApi))
            {
                string user = path.Substring(updateApi.Length).Trim('/');
                if (context.Request.HttpMethod == "POST" && user.EndsWith("/log"))
                {
                    user = user.Substring(0, user.Length - "/log".Length);
                    Directory.CreateDirectory(DataPath("updates", "logs"));
                    File.WriteAllText(DataPath("updates", "logs", SafeName(user) + ".json"), body);
                    Reply(context, 200, "OK");
                    return;
                }
                string manifest = DataPath("updates", SafeName(user) + ".json");
                if (File.Exists(manifest))
                    Reply(context, 200, File.ReadAllText(manifest).Replace("{server}", "http://127.0.0.1:" + mPort));
                else
                    Reply(context, 404, "");
                return;
            }
            const string updateFiles = "/update/files/";
            if (path.StartsWith(updateFiles))
            {
                string file = DataPath("updates", "files", SafeName(path.Substring(updateFiles.Length)));
                if (File.Exists(file))
                    Reply(context, 200, File.ReadAllBytes(file));
                else
                    Reply(context, 404, "");
                return;
            }
            Reply(context, 404, "");
        }

        private void HandlePop(HttpListenerContext context, Dictionary<string, List<string>> form)
        {
            string user = First(form, "user");
            string password = First(form, "pass");
            string stored;
            if (user == null || !ReadTable("users").TryGetValue(user, out stored) || stored != password)
            {
                Reply(context, 200, "error=Invalid username or password\n");
                return;
            }

            var output = new StringBuilder();
            switch (First(form, "action"))
            {
                case "ml":
                    output.Append("delimiter=|\n");
                    output.Append("session=").Append(Guid.NewGuid().ToString("N")).Append('\n');
                    foreach (string uid in Uids(user))
                    {
                        var message = ReadMessage(MessagePath(user, uid));
                        output.AppendFormat("{0}|{1}|{2}\n", uid, message["Subject"], message["Message-Id"]);
                    }
                    break;
                case "md":
                    foreach (string uid in All(form, "guid[]"))
                    {
                        string file = MessagePath(user, uid);
                        if (!File.Exists(file))
                            continue;
                        output.AppendFormat("----- START UID|{0}\n", uid);
                        string text = ReadMessage(file)["Body"];
                        output.Append(text.EndsWith("\n") ? text : text + "\n");
                        output.AppendFormat("----- END UID|{0}\n", uid);
                    }
                    foreach (string uid in All(form, "buid[]"))
                    {
                        if (!File.Exists(MessagePath(user, uid)))
                            continue;
                        Directory.CreateDirectory(DataPath("bounced", SafeName(user)));
                        File.Move(MessagePath(user, uid), DataPath("bounced", SafeName(user), SafeName(uid)));
                        output.AppendFormat("Bounced {0}\n", uid);
                    }
                    break;
                case "ms":
                    var record = new StringBuilder(DateTime.Now.ToString("s") + " user=" + user);
                    foreach (string uid in All(form, "suid[]"))
                    {
                        File.Delete(MessagePath(user, uid));
                        record.Append(" suid=").Append(uid);
                        output.AppendFormat("Exported {0}\n", uid);
                    }
                    foreach (string uid in All(form, "quid[]"))
                    {
                        record.Append(" quid=").Append(uid);
                        output.AppendFormat("Queued {0}\n", uid);
                    }
                    foreach (string uid in All(form, "fuid[]"))
                    {
                        record.Append(" fuid=").Append(uid);
                        output.AppendFormat("Failed {0}\n", uid);
                    }
                    string badError = First(form, "baderror");
                    if (badError != null)
                    {
                        record.Append(" baderror=").Append(badError.Replace("\r", "").Replace("\n", "\\n"));
                        output.Append("Error report received\n");
                    }
                    File.AppendAllText(DataPath("status.log"), record.Append('\n').ToString());
                    break;
                case "dm":
                    foreach (string uid in All(form, "duid[]"))
                    {
                        File.Delete(MessagePath(user, uid));
                        output.AppendFormat("Deleted {0}\n", uid);
                    }
                    break;
                case "mm":
                    string recipient = (First(form, "recipient") ?? "").Split('@')[0];
                    string messageId = First(form, "msg_id") ?? "<" + Guid.NewGuid().ToString("N") + "@stub>";
                    string uidNew = (Directory.Exists(DataPath("mailbox"))
                        ? Directory.GetDirectories(DataPath("mailbox")).SelectMany(Directory.GetFiles)
                            .Select(f => long.Parse(Path.GetFileName(f))).DefaultIfEmpty(0).Max() + 1
                        : 1).ToString();
                    Directory.CreateDirectory(DataPath("mailbox", SafeName(recipient)));
                    File.WriteAllText(MessagePath(recipient, uidNew), string.Format(
                        "Subject: {0}\nMessage-Id: {1}\nFrom: {2}\n\n{3}",
                        First(form, "subject"), messageId, user, First(form, "body")));
                    output.AppendFormat("Message {0} sent to {1}\n", messageId, recipient);
                    break;
                case "mk":
                    string key = DataPath("keys", SafeName(First(form, "kid") ?? "") + ".asc");
                    if (!File.Exists(key))
                    {
                        Reply(context, 404, "");
                        return;
                    }
                    output.Append(File.ReadAllText(key));
                    break;
                case "pl":
                    string providerUser;
                    output.Append(ReadTable("providers").TryGetValue(First(form, "provider") ?? "", out providerUser)
                        ? providerUser : "Provider not found");
                    break;
                default:
                    output.Append("error=Unknown action\n");
                    break;
            }
            Reply(context, 200, output.ToString());
        }

        private IEnumerable<string> Uids(string user)
        {
            string folder = DataPath("mailbox", SafeName(user));
            if (!Directory.Exists(folder))
                return new string[0];
            return Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(long.Parse);
        }

        private string MessagePath(string user, string uid)
        {
            return DataPath("mailbox", SafeName(user), SafeName(uid));
        }

        private static Dictionary<string, string> ReadMessage(string file)
        {
            var message = new Dictionary<string, string> { { "Subject", "" }, { "Message-Id", "" }, { "From", "" } };
            string text = File.ReadAllText(file).Replace("\r\n", "\n");
            int split = text.IndexOf("\n\n", StringComparison.Ordinal);
            foreach (string line in text.Substring(0, split < 0 ? text.Length : split).Split('\n'))
            {
                int colon = line.IndexOf(':');
                if (colon > 0)
                    message[line.Substring(0, colon)] = line.Substring(colon + 1).Trim();
            }
            message["Body"] = split < 0 ? "" : text.Substring(split + 2);
            return message;
        }

        private Dictionary<string, string> ReadTable(string name)
        {
            var table = new Dictionary<string, string>();
            if (!File.Exists(DataPath(name)))
                return table;
            foreach (string line in File.ReadAllLines(DataPath(name)))
            {
                int equals = line.IndexOf('=');
                if (equals > 0)
                    table[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
            return table;
        }

        private string DataPath(params string[] parts)
        {
            return Path.Combine(new[] { mDataDir }.Concat(parts).ToArray());
        }

        // Names from requests never leave the data folder.
        private static string SafeName(string name)
        {
            return string.Join("_", name.Split(Path.GetInvalidFileNameChars().Concat(new[] { '/', '\\' }).ToArray())).Replace("..", "_");
        }

        private static Dictionary<string, List<string>> ParseForm(string body)
        {
            var form = new Dictionary<string, List<string>>();
            foreach (string pair in body.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = pair.Split(new[] { '=' }, 2);
                string name = Uri.UnescapeDataString(parts[0].Replace('+', ' '));
                string value = parts.Length > 1 ? Uri.UnescapeDataString(parts[1].Replace('+', ' ')) : "";
                if (!form.ContainsKey(name))
                    form[name] = new List<string>();
                form[name].Add(value);
            }
            return form;
        }

        private static string First(Dictionary<string, List<string>> form, string name)
        {
            return form.ContainsKey(name) ? form[name][0] : null;
        }

        private static IEnumerable<string> All(Dictionary<string, List<string>> form, string name)
        {
            return form.ContainsKey(name) ? form[name] : new List<string>();
        }

        private static void Reply(HttpListenerContext context, int status, string text)
        {
            Reply(context, status, Encoding.UTF8.GetBytes(text));
        }

        private static void Reply(HttpListenerContext context, int status, byte[] data)
        {
            context.Response.StatusCode = status;
            context.Response.ContentLength64 = data.Length;
            context.Response.OutputStream.Write(data, 0, data.Length);
            context.Response.Close();
        }
    }
}
