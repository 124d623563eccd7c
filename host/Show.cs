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
        /// <summary>
        /// The true argument includes inactive objects. Every parentless Transform gives one root,
        /// and Walk later drops the inactive ones.
        /// </summary>
        public static IEnumerable<GameObject> Roots() =>
            UnityEngine.Object.FindObjectsOfType<Transform>(true).Where(t => t.parent == null).Select(t => t.gameObject);

        public static void Print()
        {
            // The whole report is built in one StringBuilder and written once, between a header
            // with scene, frame and screen size and a closing "[show] end" line.
            var sb = new StringBuilder($"[show] scene {SceneManager.GetActiveScene().name} frame {Time.frameCount} screen {Screen.width}x{Screen.height}\n");
            var roots = Roots().Select(r => r.transform).ToList();
            // Roots get the same Name numbering as children, using the list of all roots as their
            // siblings.
            foreach (var root in roots) Walk(root, Name(root, roots), sb);
            // After the objects comes one "gui" line per OnGUI control drawn in the last frame.
            foreach (var c in GUI.lastFrameControls) sb.Append("gui ").Append(c).Append('\n');
            sb.Append("[show] end");
            Console.WriteLine(sb.ToString());
        }

        static void Walk(Transform t, string path, StringBuilder sb)
        {
            // Returning here skips the whole subtree, since every child of an inactive object is
            // inactive in the hierarchy too.
            if (!t.gameObject.activeInHierarchy) return;
            sb.Append(path);
            // Disabled Behaviours are left out, and components whose State is null add nothing.
            // Brackets appear only when at least one component has something to report.
            var state = string.Join(", ", t.gameObject.GetComponents<Component>().Where(c => !(c is Behaviour b) || b.enabled).Select(State).Where(s => s != null));
            if (state.Length > 0) sb.Append(" [").Append(state).Append(']');
            var s = t.localScale; // a zoomed object (uniform scale other than 1), e.g. the room's preview
            // Only a uniform scale is printed: 1.5 on all axes prints "scale 1.5", while (2, 1, 1)
            // or a scale of 1 prints nothing.
            if (s.x != 1 && s.x == s.y && s.y == s.z) sb.Append(" scale ").Append(F(s.x));
            sb.Append('\n');
            // The children list is built once and serves both the walk and the sibling numbering
            // in Name.
            var kids = Enumerable.Range(0, t.childCount).Select(t.GetChild).ToList();
            foreach (var k in kids) Walk(k, path + "/" + Name(k, kids), sb);
        }

        // Name[N] (0-based among the siblings of that name) where names repeat, as Commands.Find reads it.
        static string Name(Transform t, List<Transform> siblings)
        {
            // Three children named Item print as Item[0], Item[1] and Item[2] in child order; a
            // name used once stays bare.
            var same = siblings.Where(s => s.name == t.name).ToList();
            return same.Count > 1 ? $"{t.name}[{same.IndexOf(t)}]" : t.name;
        }

        /// <summary>
        /// Null prints as "" and newlines become \n, so each object stays on one output line.
        /// </summary>
        static string Q(string s) => "\"" + (s ?? "").Replace("\n", "\\n") + "\"";
        /// <summary>
        /// Uses the invariant culture and at most three decimals: 0.5 prints 0.5, 1/3 prints 0.333,
        /// and 2 prints 2.
        /// </summary>
        static string F(float f) => f.ToString("0.###", CultureInfo.InvariantCulture);
        static string V(Vector3 v) => $"({F(v.x)}, {F(v.y)}, {F(v.z)})";

        /// <summary>
        /// Each component gives at most one fragment. A guarded case whose condition fails falls to
        /// null, so a perspective camera, a VRIK without a head target, all-zero blend shapes, an
        /// Image with no sprite and full fill, or a centred pivot add nothing. An Image whose
        /// sprite has no name prints its width x height instead.
        /// </summary>
        static string State(Component c) => c switch
        {
            TMP_InputField f => "input " + Q(f.text) + (f.interactable ? "" : " disabled"),
            TMP_Dropdown d => $"dropdown {d.value} [{string.Join("|", d.options.Select(o => o.text))}]",
            TMP_Text x => Q(x.text),
            Toggle x => "toggle " + (x.isOn ? "on" : "off") + (x.interactable ? "" : " disabled"),
            Button x => x.interactable ? "button" : "button disabled",
            Slider x => "slider " + F(x.value),
            AudioSource x when x.lastOneShot != null => $"oneshot {x.lastOneShot.name} x{x.oneShotCount}",
            RawImage x when x.texture != null => $"rawimage {x.texture.name} {x.texture.width}x{x.texture.height}",
            Mirror.NetworkTransform x => $"at {V(x.transform.position)} rot {V(x.transform.eulerAngles)}",
            Camera x when x.orthographic => "ortho size " + F(x.orthographicSize),
            RootMotion.FinalIK.VRIK k when k.solver.spine.headTarget is Transform h => $"head target {V(h.position)} rot {V(h.eulerAngles)}",
            VRM.VRMBlendShapeProxy p when p.GetValues().Any(v => v.Value != 0) =>
                "blendshapes " + string.Join(" ", p.GetValues().Where(v => v.Value != 0).Select(v => v.Key + "=" + F(v.Value))),
            Image x when x.sprite != null || x.fillAmount < 1f =>
                "image " + (x.sprite == null ? "none" : string.IsNullOrEmpty(x.sprite.name) ? F(x.sprite.rect.width) + "x" + F(x.sprite.rect.height) : x.sprite.name) + (x.fillAmount < 1f ? " fill " + F(x.fillAmount) : ""),
            RectTransform x when x.pivot.x != 0.5f => "pivot x " + F(x.pivot.x), // e.g. a chat bubble anchored to its side
            _ => null,
        };
    }
}
