// Stand-in for the vendor SDK's configuration object, written from its callers in the library: an INI
// file held in memory (sections and entries in file order), read by Load and written by Save.
// Return codes: 0 is success, a negative value an error.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace hundsun.t2sdk
{
    public class CT2Configinterface : IDisposable
    {
        private readonly object syncRoot = new object();
        private readonly List<KeyValuePair<string, List<KeyValuePair<string, string>>>> sections = new List<KeyValuePair<string, List<KeyValuePair<string, string>>>>();
        private readonly HashSet<string> mustDecodeItems = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private string decodeKey;

        public int Load(string fileName)
        {
            if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
            {
                return -1;
            }
            lock (syncRoot)
            {
                sections.Clear();
                string section = string.Empty;
                foreach (string raw in File.ReadAllLines(fileName, Encoding.UTF8))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line[0] == ';' || line[0] == '#')
                    {
                        continue;
                    }
                    if (line[0] == '[' && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                        Entries(section, true);
                        continue;
                    }
                    int eq = line.IndexOf('=');
                    if (eq > 0)
                    {
                        Put(section, line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim());
                    }
                }
            }
            return 0;
        }

        public int Save(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return -1;
            }
            StringBuilder text = new StringBuilder();
            lock (syncRoot)
            {
                foreach (var section in sections)
                {
                    text.AppendLine("[" + section.Key + "]");
                    foreach (var entry in section.Value)
                    {
                        text.AppendLine(entry.Key + "=" + entry.Value);
                    }
                    text.AppendLine();
                }
            }
            try
            {
                string dir = Path.GetDirectoryName(Path.GetFullPath(fileName));
                Directory.CreateDirectory(dir);
                File.WriteAllText(fileName, text.ToString(), Encoding.UTF8);
                return 0;
            }
            catch (IOException)
            {
                return -2;
            }
            catch (UnauthorizedAccessException)
            {
                return -2;
            }
        }

        public string GetString(string section, string entry)
        {
            return GetString(section, entry, null);
        }

        public string GetString(string section, string entry, string defaultValue)
        {
            lock (syncRoot)
            {
                List<KeyValuePair<string, string>> entries = Entries(section, false);
                if (entries != null)
                {
                    foreach (var item in entries)
                    {
                        if (string.Equals(item.Key, entry, StringComparison.OrdinalIgnoreCase))
                        {
                            return item.Value;
                        }
                    }
                }
                return defaultValue;
            }
        }

        public int GetInt(string section, string entry, int defaultValue)
        {
            int value;
            return int.TryParse(GetString(section, entry, null), out value) ? value : defaultValue;
        }

        public int SetString(string section, string entry, string value)
        {
            if (section == null || string.IsNullOrEmpty(entry))
            {
                return -1;
            }
            lock (syncRoot)
            {
                Put(section, entry, value ?? string.Empty);
            }
            return 0;
        }

        public int SetInt(string section, string entry, int value)
        {
            return SetString(section, entry, value.ToString());
        }

        /// <summary>
        /// The key for entries marked by SetMustDecodeItem. This stand-in stores those entries as they
        /// are written; it only keeps the key and the marks.
        /// </summary>
        public void SetDecodeKey(string key)
        {
            decodeKey = key;
        }

        public int SetMustDecodeItem(string section, string entry)
        {
            if (string.IsNullOrEmpty(decodeKey) || string.IsNullOrEmpty(entry))
            {
                return -1;
            }
            mustDecodeItems.Add(section + "\n" + entry);
            return 0;
        }

        public void Dispose()
        {
        }

        private List<KeyValuePair<string, string>> Entries(string section, bool create)
        {
            section = section ?? string.Empty;
            foreach (var item in sections)
            {
                if (string.Equals(item.Key, section, StringComparison.OrdinalIgnoreCase))
                {
                    return item.Value;
                }
            }
            if (!create)
            {
                return null;
            }
            var entries = new List<KeyValuePair<string, string>>();
            sections.Add(new KeyValuePair<string, List<KeyValuePair<string, string>>>(section, entries));
            return entries;
        }

        private void Put(string section, string entry, string value)
        {
            List<KeyValuePair<string, string>> entries = Entries(section, true);
            for (int i = 0; i < entries.Count; i++)
            {
                if (string.Equals(entries[i].Key, entry, StringComparison.OrdinalIgnoreCase))
                {
                    entries[i] = new KeyValuePair<string, string>(entries[i].Key, value);
                    return;
                }
            }
            entries.Add(new KeyValuePair<string, string>(entry, value));
        }
    }
}
