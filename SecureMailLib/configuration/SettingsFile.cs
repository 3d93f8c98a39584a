using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Text;

namespace SecureMailConfiguration
{
    /// <summary>
    /// A settings file in the Java .properties form that the Java client shares: "#" and "!"
    /// start comments, "key=value" or "key:value", backslash escapes and continued lines.
    /// Enumerating it gives one DictionaryEntry per setting, in the order they were read or added.
    /// </summary>
    public class SettingsFile : IEnumerable
    {
        private static readonly Encoding FileEncoding = Encoding.GetEncoding("ISO-8859-1");

        private readonly String mFileName;
        private readonly OrderedDictionary mSettings = new OrderedDictionary();

        public SettingsFile(String fileName)
        {
            mFileName = fileName;
        }

        /// <summary>
        /// The stored string, or null when the key is absent. Setting a value adds or replaces it.
        /// </summary>
        public object this[String key]
        {
            get { return mSettings[key]; }
            set { mSettings[key] = value; }
        }

        public void Add(String key, String value)
        {
            mSettings[key] = value;
        }

        public IEnumerator GetEnumerator()
        {
            return mSettings.GetEnumerator();
        }

        public void Load()
        {
            if (!File.Exists(mFileName))
            {
                throw new UnstoredSettingException("Settings file " + mFileName + " does not exist");
            }
            mSettings.Clear();

            String[] lLines = File.ReadAllLines(mFileName, FileEncoding);
            for (int i = 0; i < lLines.Length; i++)
            {
                String lLine = lLines[i].TrimStart(' ', '\t', '\f');
                if (lLine.Length == 0 || lLine[0] == '#' || lLine[0] == '!')
                    continue;

                // An odd number of trailing backslashes continues the entry on the next line.
                while (EndsWithContinuation(lLine) && i + 1 < lLines.Length)
                {
                    lLine = lLine.Substring(0, lLine.Length - 1) + lLines[++i].TrimStart(' ', '\t', '\f');
                }
                if (EndsWithContinuation(lLine))
                    lLine = lLine.Substring(0, lLine.Length - 1);

                // The key ends at the first unescaped '=', ':' or white space.
                int lEnd = 0;
                while (lEnd < lLine.Length && "=: \t\f".IndexOf(lLine[lEnd]) < 0)
                {
                    lEnd += lLine[lEnd] == '\\' ? 2 : 1;
                }
                lEnd = Math.Min(lEnd, lLine.Length);
                int lStart = lEnd;
                while (lStart < lLine.Length && " \t\f".IndexOf(lLine[lStart]) >= 0) lStart++;
                if (lStart < lLine.Length && (lLine[lStart] == '=' || lLine[lStart] == ':')) lStart++;
                while (lStart < lLine.Length && " \t\f".IndexOf(lLine[lStart]) >= 0) lStart++;

                mSettings[Unescape(lLine.Substring(0, lEnd))] = Unescape(lLine.Substring(lStart));
            }
        }

        /// <summary>
        /// Writes each header line as a comment, then every setting, escaped so that Load reads
        /// it back the same.
        /// </summary>
        public void Save(String header)
        {
            StringBuilder lOut = new StringBuilder();
            if (header != null)
            {
                foreach (String lLine in header.Split('\n'))
                {
                    String lComment = lLine.TrimEnd('\r');
                    if (!lComment.StartsWith("#") && !lComment.StartsWith("!"))
                        lComment = "#" + lComment;
                    lOut.Append(lComment).Append('\n');
                }
            }
            foreach (DictionaryEntry lSetting in mSettings)
            {
                lOut.Append(Escape(lSetting.Key.ToString(), true)).Append('=')
                    .Append(Escape(Convert.ToString(lSetting.Value), false)).Append('\n');
            }
            File.WriteAllText(mFileName, lOut.ToString(), FileEncoding);
        }

        /// <summary>
        /// Throws UnstoredSettingException naming the first of the '|' separated names that is
        /// not stored.
        /// </summary>
        public void CheckSettings(String names)
        {
            foreach (String lName in names.Split('|'))
            {
                if (mSettings[lName] == null)
                {
                    throw new UnstoredSettingException("Setting " + lName + " is not stored in " + mFileName);
                }
            }
        }

        public bool ShouldUseInternalDownloader()
        {
            String lValue = (String)mSettings["UseInternalDownloader"] ?? "";
            return lValue == "1" || lValue.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// "1" and "0" are read like "true" and "false", as for the other flags; any other value
        /// throws FormatException.
        /// </summary>
        public bool ShouldForceUserSavePath()
        {
            String lValue = (String)mSettings["ForceUserSavePath"] ?? "false";
            return lValue == "1" || (lValue != "0" && bool.Parse(lValue));
        }

        private static bool EndsWithContinuation(String line)
        {
            int lCount = 0;
            for (int i = line.Length - 1; i >= 0 && line[i] == '\\'; i--) lCount++;
            return lCount % 2 == 1;
        }

        private static String Unescape(String text)
        {
            StringBuilder lOut = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i + 1 >= text.Length)
                {
                    lOut.Append(c);
                    continue;
                }
                c = text[++i];
                switch (c)
                {
                    case 't': lOut.Append('\t'); break;
                    case 'n': lOut.Append('\n'); break;
                    case 'r': lOut.Append('\r'); break;
                    case 'f': lOut.Append('\f'); break;
                    case 'u':
                        if (i + 4 < text.Length)
                        {
                            lOut.Append((char)Convert.ToInt32(text.Substring(i + 1, 4), 16));
                            i += 4;
                        }
                        break;
                    default: lOut.Append(c); break;
                }
            }
            return lOut.ToString();
        }

        private static String Escape(String text, bool isKey)
        {
            StringBuilder lOut = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                switch (c)
                {
                    case '\\': case '=': case ':': case '#': case '!':
                        lOut.Append('\\').Append(c); break;
                    case ' ':
                        // Inside a value only a leading space would be lost.
                        lOut.Append(isKey || i == 0 ? "\\ " : " "); break;
                    case '\t': lOut.Append("\\t"); break;
                    case '\n': lOut.Append("\\n"); break;
                    case '\r': lOut.Append("\\r"); break;
                    case '\f': lOut.Append("\\f"); break;
                    default:
                        if (c < 0x20 || c > 0x7e)
                            lOut.Append("\\u").Append(((int)c).ToString("X4"));
                        else
                            lOut.Append(c);
                        break;
                }
            }
            return lOut.ToString();
        }
    }
}
