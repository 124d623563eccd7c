/*
 * Match holds a match id, a client id and a keyed dictionary of MatchData. It turns that data into
 * the string sent to the master server, and compares matches by id alone. The instance Serialize
 * forwards its own dictionary to the static overload. Equality, hashing and both operators rest on
 * id, so two matches with the same id are equal whatever their data.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

//=======================================================================
namespace MatchUp {
    public class Match {
        public long                            clientID;
        public long                            id      = -1;
        public Dictionary<string, MatchData>   matchData = new Dictionary<string, MatchData>();
 
 
        //CONSTRUCTOR-------------------------------
        public Match(long matchID = -1, Dictionary<string, MatchData> matchData = null) {
            id             = matchID;
            // Passing null keeps an empty dictionary.
            this.matchData = matchData ?? new Dictionary<string, MatchData>();
        }
 

        //PUBLIC - contract with the MasterServer----------------------------
        public String Serialize(int maxClients) {
            return Serialize(maxClients, this.matchData);
        }


        //This is usually used when calling AddMatch or UpdateMatch - to send up new info
        public static String Serialize(int maxClients, Dictionary<string, MatchData> matchData = null) {
            // The prefix is a pair of quote characters, a comma and the client limit, so
            // maxClients 4 gives "",4.
            String serializedMatch = "\"\"" + "," + maxClients;

            // The pipe and the serialized data are added only for a non-empty dictionary, so null
            // and empty input both return just the prefix.
            if (matchData != null && matchData.Count > 0)
                serializedMatch += "|" + MatchData.SerializeDictionary(matchData);

            return serializedMatch;
        }


        //UTILITIES-------------------------------------------------------
        public override bool Equals (object obj) {
            Match objMatch = (Match)obj;
            if (obj == null) return false;

            //Feel free to modify this to suit your own needs
            return this.id == objMatch.id;
        }
 
        public override int GetHashCode() {
            // The hash uses only id, which keeps it consistent with Equals.
            return unchecked(1289958070 * -1521134295) + id.GetHashCode();
        }
 
        public static bool operator == (Match obA, Match obB) {
            // Casting to object makes these null checks compare references instead of calling this
            // operator again.
            if ((object)obA == null && (object)obB == null) 
                return true;
            if ((object)obA == null) 
                return false;
            return obA.Equals(obB);
        }
 
        public static bool operator != (Match obA, Match obB) {
            if ((object)obA == null && (object)obB == null) 
                return false;
            if ((object)obA == null) 
                return true;
            return !obA.Equals(obB);
        }


        public override string ToString() {
            var sb = new System.Text.StringBuilder();

            sb.AppendLine($"  ID: {this.id}");
            sb.AppendLine($"  Client ID: {this.clientID}");

            sb.AppendLine("  Match Data:");
            foreach (KeyValuePair<string, MatchData> kvp in this.matchData) {
                // Each entry is written on its own indented line, using the value's own ToString.
                sb.AppendLine("    Key: " + kvp.Key + ", Value: " + kvp.Value.ToString());
            }

            return sb.ToString();
        }
    }
}
