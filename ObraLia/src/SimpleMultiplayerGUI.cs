/*
 * Draws one layout text field, up to 25 characters, that edits a private room id.
 */
using UnityEngine;
using UnityEngine.UI;
using Mirror;

public class SimpleMultiplayerGUI : MonoBehaviour
{
    public SimpleMultiplayerController multiplayerController;
    private string roomId = "";

    private void OnGUI()
    {
        roomId = GUILayout.TextField(roomId, 25);
    }
}
