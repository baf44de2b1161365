using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ShortcutToolkit.Tools.BackupTool
{
    internal static class JsonHelper
    {
        /// <summary>
        /// Group 1 of the pattern's first match, or empty.
        /// </summary>
        public static string Match(string text, string pattern)
        {
            if (text == null) return "";
            Match m = Regex.Match(text, pattern);
            return m.Success ? m.Groups[1].Value : "";
        }

        /// <summary>
        /// The text of each {...} object in the array under key; nested objects stay inside their
        /// parent's text, and braces inside strings are not counted.
        /// </summary>
        public static List<string> MatchArray(string json, string key)
        {
            List<string> list = new List<string>();
            Match m = Regex.Match(json ?? "", "\"" + Regex.Escape(key) + "\"\\s*:\\s*\\[");
            if (!m.Success) return list;
            int depth = 0, start = -1;
            bool inString = false;
            for (int i = m.Index + m.Length; i < json.Length; i++)
            {
                char c = json[i];
                if (inString) { if (c == '\\') i++; else if (c == '"') inString = false; continue; }
                if (c == '"') inString = true;
                else if (c == '{') { if (depth++ == 0) start = i; }
                else if (c == '}') { if (--depth == 0) list.Add(json.Substring(start, i - start + 1)); }
                else if (c == ']' && depth == 0) break;
            }
            return list;
        }
    }
}
