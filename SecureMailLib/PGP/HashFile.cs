using System;
using System.Collections;
using System.IO;

namespace SecureMailLib.PGP
{
    /// <summary>
    /// A table loaded from "key&lt;delimiter&gt;value" lines. A missing file gives an empty table.
    /// </summary>
    class HashFile : Hashtable
    {
        public HashFile(string fileName, string delimiter)
        {
            if (!File.Exists(fileName))
                return;

            foreach (string line in File.ReadAllLines(fileName))
            {
                int index = line.IndexOf(delimiter, StringComparison.Ordinal);
                if (index > 0)
                    this[line.Substring(0, index)] = line.Substring(index + delimiter.Length);
            }
        }
    }
}
