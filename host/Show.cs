// Stand-in for looking at the screen: `show` prints the active objects with their UI state and the OnGUI controls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Host
{
    public static class Show
    {
        public static IEnumerable<GameObject> Roots() =>
            UnityEngine.Object.FindObjectsOfType<Transform>(true).Where(t => t.parent == null).Select(t => t.gameObject);

        public static void Print()
        {
            var sb = new StringBuilder($"[show] scene {SceneManager.GetActiveScene().name} frame {Time.frameCount}\n");
            foreach (var root in Roots()) Walk(root.transform, root.name, sb);
            foreach (var c in GUI.lastFrameControls) sb.Append("gui ").Append(c).Append('\n');
            sb.Append("[show] end");
            Console.WriteLine(sb.ToString());
        }

        static void Walk(Transform t, string path, StringBuilder sb)
        {
            if (!t.gameObject.activeInHierarchy) return;
            sb.Append(path);
            var state = string.Join(", ", t.gameObject.GetComponents<Component>().Where(c => !(c is Behaviour b) || b.enabled).Select(State).Where(s => s != null));
            if (state.Length > 0) sb.Append(" [").Append(state).Append(']');
            sb.Append('\n');
            for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i), path + "/" + t.GetChild(i).name, sb);
        }

        static string Q(string s) => "\"" + (s ?? "").Replace("\n", "\\n") + "\"";
        static string F(float f) => f.ToString("0.###", CultureInfo.InvariantCulture);

        static string State(Component c) => c switch
        {
            TMP_InputField f => "input " + Q(f.text) + (f.interactable ? "" : " disabled"),
            TMP_Dropdown d => $"dropdown {d.value} [{string.Join("|", d.options.Select(o => o.text))}]",
            TMP_Text x => Q(x.text),
            Text x => Q(x.text),
            Toggle x => "toggle " + (x.isOn ? "on" : "off") + (x.interactable ? "" : " disabled"),
            Button x => x.interactable ? "button" : "button disabled",
            Slider x => "slider " + F(x.value),
            Image x when x.sprite != null || x.fillAmount < 1f =>
                "image " + (x.sprite != null ? x.sprite.name : "none") + (x.fillAmount < 1f ? " fill " + F(x.fillAmount) : ""),
            _ => null,
        };
    }
}
