/*
 * Builds, writes and reads JSON text for these objects. Obj and Path build and walk them, and
 * Serialize writes them through a recursive Write and Quote. Parse reads them by recursive descent
 * over one string and a shared position index. Every reading helper takes the index by ref and
 * leaves it just past what it consumed, and Skip runs before each token, so whitespace may appear
 * between any of them. Errors the parser detects are thrown as FormatException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace KORA
{
    // Minimal JSON for the language-model requests and replies. Objects are
    // Dictionary<string, object>, arrays List<object>, numbers long or double.
    public static class Json
    {
        /// <summary>
        /// Pairs are taken two at a time, so an odd trailing key is dropped and a repeated key
        /// keeps its last value: Obj("a", 1, "b") gives {"a":1}.
        /// </summary>
        public static Dictionary<string, object> Obj(params object[] keysAndValues)
        {
            var d = new Dictionary<string, object>();
            for (int i = 0; i + 1 < keysAndValues.Length; i += 2)
            {
                d[(string)keysAndValues[i]] = keysAndValues[i + 1];
            }
            return d;
        }

        // A string key steps into an object, an int into a list; null when absent.
        public static object Path(object root, params object[] keys)
        {
            // For {"a":[{"b":2}]}, Path(root, "a", 0, "b") is 2 and Path(root, "a", 1) is null. An
            // index must be an int, so a long taken from Parse gives null, and a stored JSON null
            // looks the same as a missing key.
            object o = root;
            foreach (object k in keys)
            {
                var obj = o as Dictionary<string, object>;
                var list = o as List<object>;
                if (k is string && obj != null)
                {
                    if (!obj.TryGetValue((string)k, out o)) return null;
                }
                else if (k is int && list != null && (int)k >= 0 && (int)k < list.Count)
                {
                    o = list[(int)k];
                }
                else
                {
                    return null;
                }
            }
            return o;
        }

        public static string Serialize(object o)
        {
            var sb = new StringBuilder();
            Write(sb, o);
            return sb.ToString();
        }

        static void Write(StringBuilder sb, object o)
        {
            // The order of tests matters: strings come before IEnumerable, or a string would be
            // written as an array of its chars. IDictionary also comes before IEnumerable, since
            // dictionaries are enumerable too.
            if (o == null) sb.Append("null");
            else if (o is string) Quote(sb, (string)o);
            else if (o is bool) sb.Append((bool)o ? "true" : "false");
            else if (o is IDictionary)
            {
                sb.Append('{');
                bool first = true;
                foreach (DictionaryEntry e in (IDictionary)o)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    // Keys go through ToString, so a non-string key still becomes a JSON string.
                    Quote(sb, e.Key.ToString());
                    sb.Append(':');
                    Write(sb, e.Value);
                }
                sb.Append('}');
            }
            else if (o is IEnumerable)
            {
                sb.Append('[');
                bool first = true;
                foreach (object e in (IEnumerable)o)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    Write(sb, e);
                }
                sb.Append(']');
            }
            // Numbers in the invariant culture, so a comma locale never writes 0,4.
            else if (o is IFormattable) sb.Append(((IFormattable)o).ToString(null, CultureInfo.InvariantCulture));
            else Quote(sb, o.ToString());
        }

        static void Quote(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                if (c == '"') sb.Append("\\\"");
                else if (c == '\\') sb.Append("\\\\");
                else if (c == '\n') sb.Append("\\n");
                else if (c == '\r') sb.Append("\\r");
                else if (c == '\t') sb.Append("\\t");
                else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            sb.Append('"');
        }

        public static object Parse(string text)
        {
            int i = 0;
            object v = Value(text, ref i);
            // The whole text must be one value plus whitespace: "{} x" throws.
            Skip(text, ref i);
            if (i < text.Length) throw new FormatException("JSON 뒤에 남은 글자가 있습니다.");
            return v;
        }

        static void Skip(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        static void Expect(string s, ref int i, char c)
        {
            Skip(s, ref i);
            if (i >= s.Length || s[i] != c) throw new FormatException("JSON: '" + c + "' 자리 " + i);
            i++;
        }

        static bool Word(string s, ref int i, string word)
        {
            // Compares only word.Length characters and steps past them without looking at what
            // follows.
            if (string.CompareOrdinal(s, i, word, 0, word.Length) != 0) return false;
            i += word.Length;
            return true;
        }

        static object Value(string s, ref int i)
        {
            Skip(s, ref i);
            if (i >= s.Length) throw new FormatException("JSON이 비었거나 끊겼습니다.");
            char c = s[i];
            if (c == '{')
            {
                i++;
                var d = new Dictionary<string, object>();
                Skip(s, ref i);
                // The empty object is handled apart so the loop below can always expect a key.
                if (i < s.Length && s[i] == '}') { i++; return d; }
                while (true)
                {
                    Skip(s, ref i);
                    string key = Str(s, ref i);
                    Expect(s, ref i, ':');
                    // A repeated key keeps its last value.
                    d[key] = Value(s, ref i);
                    Skip(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    Expect(s, ref i, '}');
                    return d;
                }
            }
            if (c == '[')
            {
                i++;
                var list = new List<object>();
                Skip(s, ref i);
                if (i < s.Length && s[i] == ']') { i++; return list; }
                while (true)
                {
                    list.Add(Value(s, ref i));
                    Skip(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    Expect(s, ref i, ']');
                    return list;
                }
            }
            if (c == '"') return Str(s, ref i);
            if (Word(s, ref i, "true")) return true;
            if (Word(s, ref i, "false")) return false;
            if (Word(s, ref i, "null")) return null;

            // Takes the longest run of number characters, then tries long before double. "12"
            // gives long 12, "1.5e3" gives double 1500, and "99999999999999999999", too big for
            // long, gives double 1E+20. A bare word leaves an empty run, and double.Parse throws
            // FormatException.
            int start = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            string n = s.Substring(start, i - start);
            long l;
            if (long.TryParse(n, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out l)) return l;
            return double.Parse(n, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        static string Str(string s, ref int i)
        {
            Expect(s, ref i, '"');
            var sb = new StringBuilder();
            while (true)
            {
                if (i >= s.Length) throw new FormatException("JSON 문자열이 끝나지 않았습니다.");
                char c = s[i++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                char e = s[i++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        // The next four characters are read as hex; a surrogate pair arrives as
                        // two such escapes whose chars together form the character.
                        sb.Append((char)Convert.ToInt32(s.Substring(i, 4), 16));
                        i += 4;
                        break;
                    // \" \\ and \/ stand for themselves.
                    default: sb.Append(e); break;
                }
            }
        }
    }
}
