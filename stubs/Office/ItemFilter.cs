// Part of the Microsoft.Office.Interop.Outlook stand-in: evaluates the filters that Items.Restrict,
// Items.Find and MAPIFolder.GetTable receive, in both forms the add-in writes: "[Field] = 'v'" (with And,
// Or, and dates compared as dates, to the minute) and "@SQL=\"schema\" = 'v'" (with LIKE and % wildcards).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Outlook
{
    internal class ItemFilter
    {
        private static readonly Regex Token = new Regex(@"\s*(\(|\)|\[[^\]]+\]|""[^""]+""|'(?:[^']|'')*'|<>|>=|<=|=|<|>|[A-Za-z]+)");
        private readonly List<string> tokens = new List<string>();
        private int pos;

        public static Func<OutlookItem, bool> Parse(string filter)
        {
            if (filter.StartsWith("@SQL=", StringComparison.OrdinalIgnoreCase)) filter = filter.Substring(5);
            if (filter.Trim().Length == 0) return item => true;
            var parser = new ItemFilter();
            int at = 0;
            for (Match m = Token.Match(filter); m.Success && m.Index == at; m = m.NextMatch())
            {
                parser.tokens.Add(m.Groups[1].Value);
                at = m.Index + m.Length;
            }
            // A filter that cannot be tokenised or parsed throws ArgumentException here, where
            // Outlook raises a COMException.
            if (filter.Substring(at).Trim().Length > 0) throw new ArgumentException("Cannot parse the condition: " + filter);
            Func<OutlookItem, bool> test = parser.Or();
            if (parser.pos != parser.tokens.Count) throw new ArgumentException("Cannot parse the condition: " + filter);
            return test;
        }

        private string Next() { return pos < tokens.Count ? tokens[pos++] : throw new ArgumentException("Unexpected end of condition"); }
        private bool Accept(string word)
        {
            if (pos < tokens.Count && string.Equals(tokens[pos], word, StringComparison.OrdinalIgnoreCase)) { pos++; return true; }
            return false;
        }

        private Func<OutlookItem, bool> Or()
        {
            Func<OutlookItem, bool> left = And();
            while (Accept("OR")) { var l = left; var r = And(); left = i => l(i) || r(i); }
            return left;
        }

        private Func<OutlookItem, bool> And()
        {
            Func<OutlookItem, bool> left = Term();
            while (Accept("AND")) { var l = left; var r = Term(); left = i => l(i) && r(i); }
            return left;
        }

        /// <summary>
        /// Not is not handled here, though Outlook's Jet and DASL filters accept it: a term
        /// starting with Not takes Not as the field name and then throws for want of a quoted
        /// value.
        /// </summary>
        private Func<OutlookItem, bool> Term()
        {
            if (Accept("("))
            {
                var inner = Or();
                if (!Accept(")")) throw new ArgumentException("Missing )");
                return inner;
            }
            string name = Next().Trim('[', ']', '"');
            string op = Next().ToUpperInvariant();
            string literal = Next();
            if (!literal.StartsWith("'")) throw new ArgumentException("Expected a quoted value: " + literal);
            string value = literal.Substring(1, literal.Length - 2).Replace("''", "'");
            string field = OutlookItem.SchemaField(name) ?? name;
            return item => Compare(item.ReadField(field), op, value);
        }

        /// <summary>Dates are compared to the minute, as the filters write them.</summary>
        private static DateTime ToMinute(DateTime date)
        {
            return new DateTime(date.Year, date.Month, date.Day, date.Hour, date.Minute, 0, date.Kind);
        }

        private static bool Compare(object actual, string op, string value)
        {
            // LIKE is the only DASL keyword operator here; ci_startswith and ci_phrasematch, which
            // Outlook accepts when instant search is on, do not tokenise and make Parse throw.
            if (op == "LIKE")
            {
                string pattern = "^" + Regex.Escape(value).Replace("%", ".*") + "$";
                return Regex.IsMatch(Convert.ToString(actual ?? ""), pattern, RegexOptions.IgnoreCase);
            }
            int cmp;
            if (actual is DateTime date)
                cmp = ToMinute(date).CompareTo(ToMinute(DateTime.Parse(value, CultureInfo.CurrentCulture)));
            else
                cmp = string.Compare(Convert.ToString(actual ?? ""), value, StringComparison.OrdinalIgnoreCase);
            switch (op)
            {
                case "=": return cmp == 0;
                case "<>": return cmp != 0;
                case ">": return cmp > 0;
                case "<": return cmp < 0;
                case ">=": return cmp >= 0;
                case "<=": return cmp <= 0;
                default: throw new ArgumentException("Unknown operator " + op);
            }
        }
    }
}
