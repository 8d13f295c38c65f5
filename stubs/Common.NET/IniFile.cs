// Stand-in for IniFile of the maker's Common.NET library (not served by any registry):
// reads and writes INI files with the rules of the Windows profile API
// (names compared without case, a missing file or key reads "", a null key deletes
// the section, a null value deletes the key, a write creates the file).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Common.NET
{
    public class IniFile
    {
        private readonly string _path;

        public IniFile(string path)
        {
            _path = path;
        }

        public string IniReadValue(string section, string key)
        {
            var entries = Section(Read(), section);
            if (entries == null) return "";
            var line = entries.Lines.FirstOrDefault(l => Same(KeyOf(l), key));
            return line == null ? "" : ValueOf(line);
        }

        public List<string> IniGetKeys(string section)
        {
            var entries = Section(Read(), section);
            return entries == null ? new List<string>() : entries.Lines.Select(KeyOf).ToList();
        }

        public List<string> iniGetKeysAndValues(string section)
        {
            var entries = Section(Read(), section);
            return entries == null ? new List<string>() : entries.Lines.Select(l => KeyOf(l) + "=" + ValueOf(l)).ToList();
        }

        public void IniWriteValue(string section, string key, string value)
        {
            var sections = Read();
            var entries = Section(sections, section);
            if (key == null)
            {
                if (entries != null) sections.Remove(entries);
            }
            else
            {
                if (entries == null && value != null)
                {
                    entries = new IniSection { Name = section };
                    sections.Add(entries);
                }
                if (entries != null)
                {
                    int index = entries.Lines.FindIndex(l => Same(KeyOf(l), key));
                    if (value == null)
                    {
                        if (index >= 0) entries.Lines.RemoveAt(index);
                    }
                    else if (index >= 0)
                    {
                        entries.Lines[index] = KeyOf(entries.Lines[index]) + "=" + value;
                    }
                    else
                    {
                        entries.Lines.Add(key + "=" + value);
                    }
                }
            }
            // Every write rebuilds the whole file from the parsed sections. As a result, comments,
            // blank lines, lines without an equals sign and anything before the first section
            // header are dropped. The Windows profile API differs: it rewrites only the changed
            // entry and keeps the rest of the file.
            File.WriteAllLines(_path, sections.SelectMany(s => new[] { "[" + s.Name + "]" }.Concat(s.Lines)));
        }

        private class IniSection
        {
            public string Name;
            public List<string> Lines = new List<string>();
        }

        private List<IniSection> Read()
        {
            var sections = new List<IniSection>();
            if (!File.Exists(_path)) return sections;
            IniSection current = null;
            foreach (string raw in File.ReadAllLines(_path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    current = new IniSection { Name = line.Substring(1, line.Length - 2).Trim() };
                    sections.Add(current);
                }
                else if (current != null && line.Contains("=") && !line.StartsWith(";"))
                {
                    current.Lines.Add(line);
                }
            }
            return sections;
        }

        private static IniSection Section(List<IniSection> sections, string name)
        {
            return sections.FirstOrDefault(s => Same(s.Name, name));
        }

        private static string KeyOf(string line)
        {
            return line.Substring(0, line.IndexOf('=')).Trim();
        }

        private static string ValueOf(string line)
        {
            return line.Substring(line.IndexOf('=') + 1).Trim();
        }

        private static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
