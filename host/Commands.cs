// Stand-in for the user and the editor: the host's stdin commands acting on the running scene.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Host
{
    /// <summary>
    /// Executes one text command per line against the running scene: UI interaction, simulated
    /// input, timed frame runs, and reflection-based calls and field writes.
    /// </summary>
    public static class Commands
    {
        const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Errors never escape. The TargetInvocationException wrapper that reflection adds is
        /// peeled off. A HostError prints only its message, and other errors print in full.
        /// </summary>
        public static void Run(string line)
        {
            try { Execute(line); }
            catch (Exception e)
            {
                while (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
                Console.WriteLine("[Host] error: " + (e is HostError ? e.Message : e.ToString()));
            }
        }

        class HostError : Exception { public HostError(string m) : base(m) { } }

        static void Execute(string line)
        {
            // The first word picks the command; each case parses the rest with Cut or Words, so
            // quoted arguments may contain spaces.
            var (cmd, rest) = Cut(line);
            string a, b, c;
            switch (cmd)
            {
                case "click":
                    var go = Find(rest);
                    // A Button is preferred over a Toggle; a false result from Press is reported
                    // as ignored.
                    var sel = go.GetComponent<Button>() as Selectable ?? go.GetComponent<Toggle>()
                        ?? throw new HostError("no Button or Toggle on " + rest);
                    if (!sel.Press()) Ignored();
                    break;
                case "type":
                    (a, b) = Cut(rest);
                    if (!Get<TMP_InputField>(Find(a)).HostType(b)) Ignored();
                    break;
                case "select":
                    (a, b) = Cut(rest);
                    // The index is parsed with the invariant culture; setting the dropdown value
                    // fires its listeners as a user choice would.
                    Get<TMP_Dropdown>(Find(a)).value = int.Parse(b, Inv);
                    break;
                case "slide":
                    (a, b) = Cut(rest);
                    Get<Slider>(Find(a)).value = float.Parse(b, Inv);
                    break;
                case "press":
                    (a, b) = Cut(rest);
                    go = Find(a);
                    // Sends pointer down to every handler on the object, runs frames for the given
                    // seconds, then sends pointer up with the same event data.
                    var ev = new PointerEventData(EventSystem.current);
                    foreach (var h in go.GetComponents<IPointerDownHandler>()) h.OnPointerDown(ev);
                    Frames(Seconds(b));
                    foreach (var h in go.GetComponents<IPointerUpHandler>()) h.OnPointerUp(ev);
                    break;
                case "drag":
                    var n = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(s => float.Parse(s, Inv)).ToArray();
                    if (n.Length != 5) throw new HostError("drag X1 Y1 X2 Y2 SECONDS");
                    // Holds the mouse at the start for one frame, moves it linearly in real time,
                    // then ends exactly at the end point before releasing; for example, drag 0 0
                    // 100 0 2 is at x 50 after one second.
                    Input.hostMousePosition = new Vector3(n[0], n[1], 0);
                    Input.hostMouseHeld = true;
                    Engine.RunFrame();
                    var sw = Stopwatch.StartNew();
                    while (sw.Elapsed.TotalSeconds < n[4])
                    {
                        var t = (float)(sw.Elapsed.TotalSeconds / n[4]);
                        Input.hostMousePosition = new Vector3(n[0] + (n[2] - n[0]) * t, n[1] + (n[3] - n[1]) * t, 0);
                        Engine.RunFrame();
                    }
                    Input.hostMousePosition = new Vector3(n[2], n[3], 0);
                    Engine.RunFrame();
                    Input.hostMouseHeld = false;
                    break;
                case "key":
                    (a, b) = Cut(rest);
                    // Keys are joined by plus and parsed case-insensitively, e.g. leftcontrol+s;
                    // they stay held for the given seconds or, with no seconds, for one frame.
                    var keys = a.Split('+').Select(k => Enum.Parse<KeyCode>(k, true)).ToList();
                    foreach (var k in keys) Input.heldKeys.Add(k);
                    if (b.Length > 0) Frames(Seconds(b)); else Engine.RunFrame();
                    foreach (var k in keys) Input.heldKeys.Remove(k);
                    break;
                case "gui":
                    // The label is set before one frame runs; the controls drawn in that frame are
                    // then checked so a missing button can be reported.
                    GUI.hostClickLabel = rest;
                    Engine.RunFrame();
                    if (!GUI.lastFrameControls.Contains("Button: " + rest)) Console.WriteLine($"[Host] ignored: no enabled OnGUI button \"{rest}\"");
                    break;
                case "guitype":
                    (a, b) = Cut(rest);
                    GUI.hostTyped[int.Parse(a, Inv)] = b;
                    break;
                case "send":
                    (a, rest) = Cut(rest);
                    (b, c) = Cut(rest);
                    // The method name is the second word, and the rest is passed as one string
                    // argument.
                    Find(a).SendMessage(b, c);
                    break;
                case "menu":
                    (a, b) = Cut(rest);
                    // Searches every component's methods, including non-public and inherited ones,
                    // for a ContextMenu attribute whose first constructor argument equals the
                    // name; the first match is invoked.
                    var menu = Find(a).GetComponents<Component>().SelectMany(x => Methods(x.GetType()).Select(m => (x, m)))
                        .FirstOrDefault(p => p.m.GetCustomAttributesData().Any(d => d.AttributeType == typeof(ContextMenu) && (string)d.ConstructorArguments[0].Value == b));
                    if (menu.m == null) throw new HostError($"no [ContextMenu(\"{b}\")] on {a}");
                    menu.m.Invoke(menu.x, null);
                    break;
                case "call":
                    var w = Words(rest);
                    if (w.Count < 3) throw new HostError("call PATH COMPONENT METHOD [ARG...]");
                    var comp = Comp(Find(w[0]), w[1]);
                    var args = w.Skip(3).ToArray();
                    // Only public methods are considered, chosen by name and argument count; each
                    // argument string is converted to its parameter's type.
                    var method = comp.GetType().GetMethods().FirstOrDefault(m => m.Name == w[2] && m.GetParameters().Length == args.Length)
                        ?? throw new HostError($"no public {w[2]} with {args.Length} arguments on {w[1]}");
                    method.Invoke(comp, method.GetParameters().Select((p, i) => Convert(args[i], p.ParameterType)).ToArray());
                    break;
                case "set":
                    w = Words(rest);
                    // Three words starting with Config target the scene config, and four words
                    // name an object and a component; in both forms the last two words are the
                    // field and the value.
                    object target = w.Count == 3 && w[0] == "Config" ? Scenes.SceneBuilders.Config
                        : w.Count == 4 ? Comp(Find(w[0]), w[1]) : throw new HostError("set PATH COMPONENT FIELD VALUE");
                    var field = Field(target.GetType(), w[^2]) ?? throw new HostError($"no field {w[^2]} on {target.GetType().Name}");
                    field.SetValue(target, Convert(w[^1], field.FieldType));
                    break;
                // An empty argument sets the next answer to null.
                case "file": SFB.StandaloneFileBrowser.nextAnswer = rest.Length > 0 ? rest : null; break;
                case "mic":
                    (a, b) = Cut(rest);
                    Microphone.hostLevel = float.Parse(a, Inv);
                    Microphone.hostVowel = b;
                    break;
                case "pause": Engine.SendToAll("OnApplicationPause", true); break;
                case "resume": Engine.SendToAll("OnApplicationPause", false); break;
                case "wait": Frames(Seconds(rest)); break;
                case "show": Show.Print(); break;
                case "quit": Application.Quit(); break;
                default: throw new HostError("unknown command " + cmd);
            }
        }

        static void Ignored() => Console.WriteLine("[Host] ignored: not active or not interactable");

        /// <summary>
        /// A leading quoted token may hold spaces, e.g. "Main Menu" Play gives Main Menu and Play;
        /// without a closing quote, the string splits at the first space.
        /// </summary>
        static (string, string) Cut(string s)
        {
            s = s.Trim();
            if (s.StartsWith('"'))
            {
                int q = s.IndexOf('"', 1);
                if (q > 0) return (s[1..q], s[(q + 1)..].Trim());
            }
            int sp = s.IndexOf(' ');
            return sp < 0 ? (s, "") : (s[..sp], s[(sp + 1)..].Trim());
        }

        static List<string> Words(string s)
        {
            var list = new List<string>();
            while (s.Length > 0) { var (w, r) = Cut(s); list.Add(w); s = r; }
            return list;
        }

        static float Seconds(string s) => s.Length == 0 ? 0 : float.Parse(s, Inv);

        static void Frames(float seconds)
        {
            var sw = Stopwatch.StartNew();
            // The do-while runs at least one frame even for zero or empty seconds, and stops early
            // once a quit is requested.
            do Engine.RunFrame(); while (sw.Elapsed.TotalSeconds < seconds && !Engine.QuitRequested);
        }

        // A segment `Name[N]` picks the Nth (0-based) of the siblings named Name; a plain name tries each in turn.
        public static GameObject Find(string path)
        {
            var names = path.Trim('/').Split('/');
            return Descend(Show.Roots().Select(r => r.transform).ToList(), names, 0)?.gameObject ?? throw new HostError("no object " + path);
        }

        static Transform Descend(List<Transform> siblings, string[] names, int i)
        {
            // An exact name match wins; only when none exists and the segment ends in [N] is the
            // Nth sibling with the base name taken.
            var m = System.Text.RegularExpressions.Regex.Match(names[i], @"^(.*)\[(\d+)\]$");
            var same = siblings.Where(s => s.name == names[i]).ToList();
            if (same.Count == 0 && m.Success)
                same = siblings.Where(s => s.name == m.Groups[1].Value).Skip(int.Parse(m.Groups[2].Value)).Take(1).ToList();
            // Depth-first with backtracking: when several siblings share a name, each is tried,
            // and the first complete path found is returned.
            foreach (var s in same)
                if (i + 1 == names.Length) return s;
                else if (Descend(Enumerable.Range(0, s.childCount).Select(s.GetChild).ToList(), names, i + 1) is Transform f) return f;
            return null;
        }

        static T Get<T>(GameObject go) where T : Component =>
            go.GetComponent<T>() ?? throw new HostError($"no {typeof(T).Name} on {go.name}");

        /// <summary>
        /// Matches the short or the full type name and takes the first such component.
        /// </summary>
        static Component Comp(GameObject go, string type) =>
            go.GetComponents<Component>().FirstOrDefault(x => x.GetType().Name == type || x.GetType().FullName == type)
            ?? throw new HostError($"no {type} on {go.name}");

        static IEnumerable<MethodInfo> Methods(Type t)
        {
            // Walks the base types with DeclaredOnly, because GetMethods with NonPublic does not
            // return private methods declared on base classes.
            for (; t != null; t = t.BaseType)
                foreach (var m in t.GetMethods(All | BindingFlags.DeclaredOnly)) yield return m;
        }

        internal static FieldInfo Field(Type t, string name)
        {
            // Uses the same base-type walk, so private fields of base classes are found; the most
            // derived declaration wins.
            for (; t != null; t = t.BaseType)
                if (t.GetField(name, All | BindingFlags.DeclaredOnly) is FieldInfo f) return f;
            return null;
        }

        static object Convert(string s, Type t)
        {
            if (t == typeof(string)) return s;
            // Enum names are matched case-insensitively; other types go through Convert.ChangeType
            // with the invariant culture, so decimals use a dot.
            if (t.IsEnum) return Enum.Parse(t, s, true);
            return System.Convert.ChangeType(s, t, Inv);
        }
    }
}
