/*
 * Holds one match data value, tagged as string or int, with implicit conversions in and checked
 * explicit conversions out. It also turns a dictionary of these values into text and back.
 * SerializeDictionary writes each entry as a quoted key, one type letter from TypeChars and the
 * quoted value text, with commas between entries. ParseDictionary reads that form back from a
 * position the caller supplies and uses Message.ParseQuoted for the quoted parts, so the entries
 * can sit inside a larger reply.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

//=======================================================================
namespace MatchUp {
    // One match data value (string or int); entries serialize as "key"T"value" joined by commas.
    public class MatchData {
        public enum ValueType { STRING, INT }
        /// <summary>
        /// Indexed by (int)ValueType, so the letter order must match the enum: STRING gives 's' and
        /// INT gives 'i'.
        /// </summary>
        const string TypeChars = "si";

        public ValueType valueType;
        public string    stringValue;
        public int       intValue;


        //CONSTRUCTORS-------------------------------
        public MatchData(string v) {
            valueType   = ValueType.STRING;
            stringValue = v;
        }

        public MatchData(int v) {
            valueType = ValueType.INT;
            intValue  = v;
        }


        //CONVERSIONS-------------------------------
        public static implicit operator MatchData(string v) {
            return new MatchData(v);
        }

        public static implicit operator MatchData(int v) {
            return new MatchData(v);
        }

        public static explicit operator string(MatchData d) {
            // The tag alone decides validity: casting a string MatchData to int throws, even
            // though intValue reads 0.
            if (d.valueType != ValueType.STRING)
                throw new InvalidCastException("MatchData holds " + d.valueType);
            return d.stringValue;
        }

        public static explicit operator int(MatchData d) {
            if (d.valueType != ValueType.INT)
                throw new InvalidCastException("MatchData holds " + d.valueType);
            return d.intValue;
        }

        public override string ToString() {
            if (valueType == ValueType.INT)
                return intValue.ToString(CultureInfo.InvariantCulture);
            return stringValue;
        }


        //SERIALIZATION-------------------------------
        static MatchData Parse(char type, string text) {
            // Any type letter other than 'i' yields a string value; non-numeric text under 'i'
            // makes int.Parse throw.
            if (type == 'i')
                return new MatchData(int.Parse(text, CultureInfo.InvariantCulture));
            return new MatchData(text);
        }

        static string Quote(string s) {
            // Null becomes an empty quoted string, and each inner double quote is preceded by a
            // backslash.
            return "\"" + (s ?? "").Replace("\"", "\\\"") + "\"";
        }

        internal static string SerializeEntry(string key, MatchData value) {
            // Example: key "round" with int 3 becomes "round"i"3".
            return Quote(key) + TypeChars[(int)value.valueType] + Quote(value.ToString());
        }

        public static string SerializeDictionary(Dictionary<string, MatchData> matchData) {
            var sb = new StringBuilder();
            foreach (var kv in matchData) {
                if (sb.Length > 0)
                    sb.Append(',');
                sb.Append(SerializeEntry(kv.Key, kv.Value));
            }
            return sb.ToString();
        }

        // Parses comma-separated entries from pos; pos ends after the last one.
        public static Dictionary<string, MatchData> ParseDictionary(string text, ref int pos) {
            var dict = new Dictionary<string, MatchData>();
            // Stops at the first character that is not an opening quote and leaves pos there; a
            // repeated key keeps the last value.
            while (pos < text.Length && text[pos] == '"') {
                string key  = Message.ParseQuoted(text, pos, ref pos);
                char   type = text[pos];
                dict[key] = Parse(type, Message.ParseQuoted(text, pos + 1, ref pos));
                if (pos < text.Length && text[pos] == ',')
                    pos++;
            }
            return dict;
        }
    }
}
