using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MatchUp {
    // One match data value (string, int, long or float); entries serialize as "key"T"value" joined by commas.
    public class MatchData {
        public enum ValueType { STRING, INT, LONG, FLOAT }
        const string TypeChars = "silf";
        public ValueType valueType;
        public string stringValue;
        public int intValue;
        public long longValue;
        public float floatValue;

        public MatchData(string v) { valueType = ValueType.STRING; stringValue = v; }
        public MatchData(int v) { valueType = ValueType.INT; intValue = v; }
        public MatchData(long v) { valueType = ValueType.LONG; longValue = v; }
        public MatchData(float v) { valueType = ValueType.FLOAT; floatValue = v; }

        public static implicit operator MatchData(string v) => new MatchData(v);
        public static implicit operator MatchData(int v) => new MatchData(v);
        public static explicit operator string(MatchData d) => d.valueType == ValueType.STRING ? d.stringValue : throw new InvalidCastException("MatchData holds " + d.valueType);
        public static explicit operator int(MatchData d) => d.valueType == ValueType.INT ? d.intValue : throw new InvalidCastException("MatchData holds " + d.valueType);

        public override string ToString() {
            var c = CultureInfo.InvariantCulture;
            switch (valueType) {
                case ValueType.INT: return intValue.ToString(c);
                case ValueType.LONG: return longValue.ToString(c);
                case ValueType.FLOAT: return floatValue.ToString("R", c);
                default: return stringValue;
            }
        }

        static MatchData Parse(char type, string text) {
            var c = CultureInfo.InvariantCulture;
            switch (type) {
                case 'i': return new MatchData(int.Parse(text, c));
                case 'l': return new MatchData(long.Parse(text, c));
                case 'f': return new MatchData(float.Parse(text, c));
                default: return new MatchData(text);
            }
        }

        static string Quote(string s) => "\"" + (s ?? "").Replace("\"", "\\\"") + "\"";

        internal static string SerializeEntry(string key, MatchData value) =>
            Quote(key) + TypeChars[(int)value.valueType] + Quote(value.ToString());

        public static string SerializeDictionary(Dictionary<string, MatchData> matchData) {
            var sb = new StringBuilder();
            foreach (var kv in matchData) {
                if (sb.Length > 0) sb.Append(',');
                sb.Append(SerializeEntry(kv.Key, kv.Value));
            }
            return sb.ToString();
        }

        // Parses comma-separated entries from pos; pos ends after the last one.
        public static Dictionary<string, MatchData> ParseDictionary(string text, ref int pos) {
            var dict = new Dictionary<string, MatchData>();
            while (pos < text.Length && text[pos] == '"') {
                string key = Message.ParseQuoted(text, pos, ref pos);
                char type = text[pos];
                dict[key] = Parse(type, Message.ParseQuoted(text, pos + 1, ref pos));
                if (pos < text.Length && text[pos] == ',') pos++;
            }
            return dict;
        }
    }
}
