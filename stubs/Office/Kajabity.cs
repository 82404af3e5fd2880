// Stand-in for Kajabity.Tools.Java (not served by any registry here): a Java .properties reader with the
// members src/ calls. It reads the file for real: comments, key=value / key:value / key value, line
// continuations and \uXXXX escapes.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;

namespace Kajabity.Tools.Java
{
    public class JavaProperties : Hashtable
    {
        /// <summary>
        /// Load takes a TextReader here, whereas the library's Load takes a Stream, so the caller
        /// chooses the text encoding.
        /// </summary>
        public void Load(TextReader reader)
        {
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                string logical = line.TrimStart();
                if (logical.Length == 0 || logical[0] == '#' || logical[0] == '!')
                    continue;
                while (EndsWithContinuation(logical) && (line = reader.ReadLine()) != null)
                    logical = logical.Substring(0, logical.Length - 1) + line.TrimStart();
                int split = 0;
                while (split < logical.Length && !(logical[split] == '=' || logical[split] == ':' || char.IsWhiteSpace(logical[split])))
                    split += logical[split] == '\\' ? 2 : 1;
                string key = Unescape(logical.Substring(0, Math.Min(split, logical.Length)));
                string rest = split < logical.Length ? logical.Substring(split).TrimStart() : "";
                if (rest.Length > 0 && (rest[0] == '=' || rest[0] == ':'))
                    rest = rest.Substring(1).TrimStart();
                this[key] = Unescape(rest);
            }
        }

        public string GetProperty(string key)
        {
            return this[key] as string;
        }

        private static bool EndsWithContinuation(string s)
        {
            int slashes = 0;
            for (int i = s.Length - 1; i >= 0 && s[i] == '\\'; i--) slashes++;
            return slashes % 2 == 1;
        }

        private static string Unescape(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 == s.Length) { sb.Append(c); continue; }
                c = s[++i];
                switch (c)
                {
                    case 't': sb.Append('\t'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        if (i + 4 < s.Length)
                        {
                            sb.Append((char)int.Parse(s.Substring(i + 1, 4), NumberStyles.HexNumber));
                            i += 4;
                        }
                        break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }
    }
}
