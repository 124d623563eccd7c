using System.Collections.Generic;
using System.Text;

namespace MatchUp {
    // A condition on one match data key; the server applies the filters of GetMatchList.
    public class MatchFilter {
        public enum OperationType { EQUALS }
        string key;
        MatchData value;
        OperationType operation;

        public MatchFilter(string key, MatchData value, OperationType operation = OperationType.EQUALS) {
            this.key = key;
            this.value = value;
            this.operation = operation;
        }

        // Each filter is its operation number followed by its "key"T"value" entry, joined by commas.
        internal static string Serialize(List<MatchFilter> filters) {
            var sb = new StringBuilder();
            if (filters != null)
                foreach (var f in filters) {
                    if (sb.Length > 0) sb.Append(',');
                    sb.Append((int)f.operation).Append(MatchData.SerializeEntry(f.key, f.value));
                }
            return sb.ToString();
        }
    }
}
