/*
 * A hand-written JSON reader and string quoter. Parse walks the text once with a shared index
 * passed by ref: Value dispatches on the next character to object, array, string, literal or
 * number branches, which recurse through Value, and Skip, Expect and Ahead move the index past
 * white space and punctuation. Any malformed input surfaces as a FormatException or
 * OverflowException that Parse turns into null. The Obj, Arr, Str and Num accessors then read the
 * parsed dictionaries without type checks of their own, giving null or a fallback for missing
 * keys, wrong types and null objects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace AlveTor
{
    /// <summary>
    /// The small JSON of the destinations ledger and of the client's V2 answers. Objects are read as
    /// Dictionary&lt;string, object&gt;, arrays as List&lt;object&gt;, numbers as double.
    /// </summary>
    internal static class Json
    {
        /// <summary>The value the text holds, or null when the text isn't JSON.</summary>
        public static object Parse(string text)
        {
            if (text == null) return null;
            try
            {
                int i = 0;
                object value = Value(text, ref i);
                // Trailing text makes the whole parse fail: for "[1] x" the index stops at 'x',
                // short of the length, so the result is null rather than the list.
                Skip(text, ref i);
                return i == text.Length ? value : null;
            }
            catch (FormatException) { return null; }
            catch (OverflowException) { return null; }
        }

        /// <summary>The text as a quoted JSON string, with quotes, backslashes and control characters escaped.</summary>
        public static string Q(string text)
        {
            var b = new StringBuilder("\"");
            foreach (char c in text)
            {
                if (c == '"' || c == '\\') b.Append('\\').Append(c);
                else if (c == '\n') b.Append("\\n");
                else if (c == '\r') b.Append("\\r");
                else if (c == '\t') b.Append("\\t");
                else if (c < ' ') b.Append("\\u").Append(((int)c).ToString("x4"));
                else b.Append(c);
            }
            return b.Append('"').ToString();
        }

        // Each accessor gives the value when it is there and of its type, else the fallback (null).
        public static Dictionary<string, object> Obj(Dictionary<string, object> o, string key) { return Get(o, key) as Dictionary<string, object>; }
        public static List<object> Arr(Dictionary<string, object> o, string key) { return Get(o, key) as List<object>; }
        public static string Str(Dictionary<string, object> o, string key, string fallback) { return Get(o, key) as string ?? fallback; }

        public static double Num(Dictionary<string, object> o, string key, double fallback)
        {
            object v = Get(o, key);
            // Every JSON number comes back as a boxed double, so a stored 3 reads as 3.0, while a
            // string "3" is not a double and gives the fallback.
            return v is double ? (double)v : fallback;
        }

        static object Get(Dictionary<string, object> o, string key)
        {
            object v;
            // A null object gives null rather than throwing, so calls can be chained, as in
            // Str(Obj(request, "arguments"), ...), without checking each level.
            return o != null && o.TryGetValue(key, out v) ? v : null;
        }

        static void Skip(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        // The next character after white space, which is then passed; a different one is not JSON.
        static void Expect(string s, ref int i, char c)
        {
            Skip(s, ref i);
            if (i >= s.Length || s[i] != c) throw new FormatException("expected " + c);
            i++;
        }

        /// <summary>
        /// Unlike Expect, a mismatch is not an error: the index stays on the character so another
        /// branch can try it, and only a match is consumed.
        /// </summary>
        static bool Ahead(string s, ref int i, char c)
        {
            Skip(s, ref i);
            if (i >= s.Length || s[i] != c) return false;
            i++;
            return true;
        }

        static object Value(string s, ref int i)
        {
            Skip(s, ref i);
            if (i >= s.Length) throw new FormatException("nothing to read");
            if (Ahead(s, ref i, '{'))
            {
                var o = new Dictionary<string, object>();
                if (Ahead(s, ref i, '}')) return o;
                do
                {
                    // Keys must be strings: Text throws on anything else, so {a:1} is rejected. A
                    // key that appears twice keeps its last value.
                    Skip(s, ref i);
                    string key = Text(s, ref i);
                    Expect(s, ref i, ':');
                    o[key] = Value(s, ref i);
                } while (Ahead(s, ref i, ','));
                Expect(s, ref i, '}');
                return o;
            }
            if (Ahead(s, ref i, '['))
            {
                var a = new List<object>();
                if (Ahead(s, ref i, ']')) return a;
                do a.Add(Value(s, ref i)); while (Ahead(s, ref i, ','));
                Expect(s, ref i, ']');
                return a;
            }
            // The literals are matched only by their prefix, so "nullx" reads null, leaves the
            // index on 'x' and fails later in Expect or in Parse's end check.
            if (s[i] == '"') return Text(s, ref i);
            foreach (var word in new[] { "true", "false", "null" })
                if (string.CompareOrdinal(s, i, word, 0, word.Length) == 0)
                {
                    i += word.Length;
                    return word == "null" ? null : (object)(word == "true");
                }
            // The number branch also catches anything no other branch took: for "[1,]" it scans no
            // characters, and double.Parse("") throws FormatException, so the parse fails.
            int start = i;
            while (i < s.Length && "+-.eE0123456789".IndexOf(s[i]) >= 0) i++;
            // The run of sign, digit, point and exponent characters is handed to double.Parse as a
            // whole, so "1-2" is scanned as one token and rejected there.
            return double.Parse(s.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        static string Text(string s, ref int i)
        {
            if (i >= s.Length || s[i] != '"') throw new FormatException("expected a string");
            var b = new StringBuilder();
            for (i++; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '"') { i++; return b.ToString(); }
                if (c != '\\') { b.Append(c); continue; }
                // A backslash as the last character leaves the loop, which ends in the
                // "unterminated string" exception below.
                if (++i >= s.Length) break;
                switch (s[i])
                {
                    case 'n': b.Append('\n'); break;
                    case 'r': b.Append('\r'); break;
                    case 't': b.Append('\t'); break;
                    case 'b': b.Append('\b'); break;
                    case 'f': b.Append('\f'); break;
                    case 'u':
                        // The check asks for four hex digits and at least one character after
                        // them, which the closing quote supplies.
                        if (i + 4 >= s.Length) throw new FormatException("short \\u escape");
                        b.Append((char)int.Parse(s.Substring(i + 1, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                        // This moves the index onto the last hex digit; the loop's own i++ then
                        // steps past it.
                        i += 4;
                        break;
                    // Any other escaped character, such as \", \\ or \/, is kept as it is.
                    default: b.Append(s[i]); break;
                }
            }
            throw new FormatException("unterminated string");
        }
    }
}
