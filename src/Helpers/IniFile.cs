/*
 * Reads and writes a section-to-key-to-value map as UTF-8 INI text. Write emits sections and pairs
 * in dictionary order, so a Read followed by a Write drops comments, blank lines and any keys that
 * appear before the first section.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace CALVELIA.LanneNex.Helpers
{
    /// <summary>
    /// Чтение и запись INI файла: [Раздел], строки Ключ=Значение, комментарии после ';'
    /// </summary>
    public static class IniFile
    {
        /// <summary>
        /// Прочитать файл; отсутствующий файл дает пустой набор разделов
        /// </summary>
        public static IDictionary<string, IDictionary<string, string>> Read(string path)
        {
            var result = new Dictionary<string, IDictionary<string, string>>();
            if (!File.Exists(path))
                return result;

            IDictionary<string, string> section = null;
            foreach (var rawLine in File.ReadAllLines(path, Encoding.UTF8))
            {
                var line = rawLine.Trim();
                if (line.Length == 0 || line[0] == ';')
                    continue;
                // A repeated header reuses the existing section, so keys from both blocks are
                // merged and a later duplicate key overwrites an earlier one.
                if (line[0] == '[' && line.EndsWith("]"))
                {
                    var name = line.Substring(1, line.Length - 2).Trim();
                    if (!result.TryGetValue(name, out section))
                        result[name] = section = new Dictionary<string, string>();
                    continue;
                }
                // eq > 0 skips lines that start with '=' or have no '='. The split is at the first
                // '=', so "a=b=c" gives key "a" and value "b=c". Lines before any header are
                // dropped because section is still null.
                int eq = line.IndexOf('=');
                if (section != null && eq > 0)
                    section[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return result;
        }

        /// <summary>
        /// Записать все разделы в файл
        /// </summary>
        public static void Write(string path, IDictionary<string, IDictionary<string, string>> values)
        {
            var sb = new StringBuilder();
            foreach (var section in values)
            {
                sb.Append('[').Append(section.Key).Append("]\r\n");
                foreach (var pair in section.Value)
                    sb.Append(pair.Key).Append('=').Append(pair.Value).Append("\r\n");
                sb.Append("\r\n");
            }
            // Encoding.UTF8 writes a byte order mark, which Read handles on the way back in.
            File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
        }
    }
}
