/*
 * Draws the text of an assigned TextAsset, read once in Start, as a label at a fixed screen
 * position with a background texture and 10-pixel padding.
 */
using UnityEngine;

public class GUILabelFromText : MonoBehaviour
{
    public TextAsset textFile;
    public Texture2D textBackground;
    public Vector2 position;
    string text;

    private void Start()
    {
        text = textFile.text;
    }

    void OnGUI()
    {
        GUIStyle style = new GUIStyle("label");
        style.normal.background = textBackground;
        style.padding = new RectOffset(10, 10, 10, 10);
        Rect pos = GUILayoutUtility.GetRect(new GUIContent(text), style);

        GUI.Label(new Rect(position.x, position.y, pos.width, pos.height), text, style);
    }
}
