using MatchUp;
using UnityEngine;

namespace Mirror
{
    /// <summary>
    /// static class that contains extension methods for the NetworkManager class.
    /// We can't add static classes to the Unity NetworkManager because it will get overwritten by the principal Mirror framework. This class corrects that.
    /// </summary>
    public static class NetworkManagerExtension {
        /// <summary>
        /// Start a client using the external and internal ip in the match object
        /// </summary>
        /// <param name="match"></param>
        public static void StartClient(this NetworkManager manager, Match match) {
            // Both address keys and mirrorPort must be present in matchData, or the dictionary
            // indexer throws KeyNotFoundException.
            var externalIP = (string) match.matchData["externalIP"];
            var internalIP = (string) match.matchData["internalIP"];

            // The port and address are set before StartClient so the client connects with this
            // match's values.
            Matchmaker.SetTransportPort((int) match.matchData["mirrorPort"]);
            manager.networkAddress = Matchmaker.PickCorrectAddressToConnectTo(externalIP, internalIP);
            manager.StartClient();
        }
    }
}
