/*
 * Draws a button in the top-right corner that toggles mute on the DissonanceComms of the same
 * GameObject. The button label shows the current mute state.
 */
using Dissonance;
using UnityEngine;

/// <summary>
/// ミュート状態を切り替えるための単純なUIボタン
/// </summary>
public class MuteController : MonoBehaviour
{
    private DissonanceComms _comms;

    private void Start()
    {
        // 同じオブジェクトについている DissonanceComms を取得
        _comms = GetComponent<DissonanceComms>();
    }

    private void OnGUI()
    {
        // ボタンのサイズと位置を設定
        int buttonWidth = 150;
        int buttonHeight = 30;
        // On a screen 1920 pixels wide, the button starts at x = 1920 - 150 - 10 = 1760.
        int x = Screen.width - buttonWidth - 10;
        int y = 10;

        // ボタンラベルをミュート状態に応じて設定
        string label = _comms.IsMuted ? "ミュート：オン" : "ミュート：オフ";

        // ボタンを描画し、押されたらミュート状態を反転
        if (GUI.Button(new Rect(x, y, buttonWidth, buttonHeight), label))
        {
            _comms.IsMuted = !_comms.IsMuted;
        }
    }
}
