// Scene builders: stand in for the Unity scenes and assets (Boot, Desktop, Mobile, Simple) the app's scripts expect.
using System;
using System.Collections.Generic;
using ObraLia;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Host.Scenes
{
    public static partial class SceneBuilders
    {
        /// <summary>
        /// Built lazily by the Config property on first read and then kept for the rest of the
        /// process. DebugMode is copied into it at that moment, so changing DebugMode after the
        /// first read does not change the asset.
        /// </summary>
        static ObraLiaConfig config;

        /// <summary>The host sets it before the first load (--debug); it becomes the config asset's debugMode.</summary>
        public static bool DebugMode;

        /// <summary>The ObraLiaConfig asset (one per process, like an asset).</summary>
        public static ObraLiaConfig Config => config ??= BuildConfig();

        public static void RegisterAll()
        {
            // Desktop and Mobile share BuildRoomScene and differ only in the bool passed to it.
            Engine.RegisterScene("Boot", Boot);
            Engine.RegisterScene("Desktop", () => BuildRoomScene(false));
            Engine.RegisterScene("Mobile", () => BuildRoomScene(true));
            Engine.RegisterScene("Simple", Simple);
        }

        /// <summary>
        /// Boot holds only the scene manager. It receives the names of the desktop and mobile
        /// scenes and the shared config, which is set through Set and so reaches the field whatever
        /// its visibility.
        /// </summary>
        static void Boot()
        {
            var sm = Go("SceneManager").AddComponent<ObraLiaSceneManager>();
            sm.desktopSceneName = "Desktop";
            sm.mobileSceneName = "Mobile";
            Set(sm, "config", Config);
        }

        /// <summary>
        /// Assembles the config by hand: three blank 16x9 background sprites, one avatar per entry
        /// of AvatarNames, and a room limit of 4 players. Each nested config is filled before it is
        /// assigned. Every field goes through Set, so a field name that does not exist throws
        /// MissingFieldException here instead of being skipped.
        /// </summary>
        static ObraLiaConfig BuildConfig()
        {
            var c = ScriptableObject.CreateInstance<ObraLiaConfig>();
            c.name = "ObraLiaConfig";
            Set(c, "debugMode", DebugMode);
            var bg = new BackgroundConfig();
            Set(bg, "presetBackgroundList", new List<Sprite> { Blank("bg_counselingroom", 16, 9), Blank("bg_forest", 16, 9), Blank("bg_sea", 16, 9) });
            Set(c, "backgroundConfig", bg);
            var av = new AvatarConfig();
            var avatars = new List<VRM.VRMMeta>();
            // Avatars are added in index order, so presetAvatarList[i] is built from AvatarNames
            // entry i.
            for (int i = 0; i < AvatarNames.Length; i++) avatars.Add(AvatarPrefab(i));
            Set(av, "presetAvatarList", avatars);
            Set(c, "avatarConfig", av);
            var room = new RoomConfig();
            Set(room, "maxPlayerCount", 4);
            Set(c, "roomConfig", room);
            return c;
        }

        // ---- helpers ----

        /// <summary>Plain GameObject under parent (root when null) with the given components.</summary>
        static GameObject Go(string name, Transform parent = null, params Type[] comps)
        {
            var g = new GameObject(name);
            // SetParent with false keeps the default local position, rotation and scale, so the
            // child sits at its parent's origin.
            if (parent != null) g.transform.SetParent(parent, false);
            foreach (var t in comps) g.AddComponent(t);
            return g;
        }

        /// <summary>UI GameObject (RectTransform) under parent.</summary>
        static GameObject UI(string name, Transform parent, params Type[] comps)
        {
            // Passing typeof(RectTransform) creates the object with a RectTransform in place of a
            // plain Transform, which the UI components and Size work with.
            var g = new GameObject(name, typeof(RectTransform));
            if (parent != null) g.transform.SetParent(parent, false);
            foreach (var t in comps) g.AddComponent(t);
            return g;
        }

        /// <summary>
        /// Adds exactly one component of type T and returns that component, not the GameObject.
        /// </summary>
        static T UI<T>(string name, Transform parent) where T : Component => UI(name, parent).AddComponent<T>();

        /// <summary>Sets a serialized field (any visibility, base classes too) by reflection.</summary>
        static void Set(object target, string field, object value) =>
            (Commands.Field(target.GetType(), field) ?? throw new MissingFieldException(target.GetType().Name, field)).SetValue(target, value);

        /// <summary>Blank placeholder sprite on its own blank texture, named for `show`.</summary>
        static Sprite Blank(string name, int w = 4, int h = 4)
        {
            // The texture is w by h pixels and the sprite covers all of it with a centred pivot.
            // Both carry the name so Show prints it; the default size is 4x4.
            var tex = new Texture2D(w, h) { name = name };
            var s = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f));
            s.name = name;
            return s;
        }

        static Image Img(string name, Transform parent, Sprite sprite = null)
        {
            // A null sprite leaves the Image empty; Show then lists it only when its fillAmount is
            // below 1.
            var i = UI<Image>(name, parent);
            i.sprite = sprite;
            return i;
        }

        static TextMeshProUGUI Text(string name, Transform parent, string text = "")
        {
            // With the default empty text, Show prints the object as "".
            var t = UI<TextMeshProUGUI>(name, parent);
            t.text = text;
            return t;
        }

        /// <summary>Button with its Image (targetGraphic) and, when label is given, a TMP label as first child.</summary>
        static Button Btn(string name, Transform parent, string label = null, Sprite sprite = null)
        {
            var g = UI(name, parent);
            // The Image is added before the Button so it can be set as targetGraphic. The label
            // text appears in Show on the Label child's own line, not on the button's.
            var img = g.AddComponent<Image>();
            img.sprite = sprite;
            var b = g.AddComponent<Button>();
            b.targetGraphic = img;
            if (label != null) Text("Label", g.transform, label);
            return b;
        }

        static TMP_InputField Input(string name, Transform parent)
        {
            // Show reports the field as input with its quoted text, adding disabled when it is not
            // interactable.
            var g = UI(name, parent);
            g.AddComponent<Image>();
            return g.AddComponent<TMP_InputField>();
        }

        static Toggle Tog(string name, Transform parent)
        {
            var g = UI(name, parent);
            // The background Image is the only graphic wired to the toggle; Show reads just isOn
            // and interactable.
            var bg = g.AddComponent<Image>();
            var t = g.AddComponent<Toggle>();
            t.targetGraphic = bg;
            return t;
        }

        static TMP_Dropdown Drop(string name, Transform parent, params string[] options)
        {
            var g = UI(name, parent);
            g.AddComponent<Image>();
            var d = g.AddComponent<TMP_Dropdown>();
            // captionText and template are the parts TMP_Dropdown uses to show the chosen option
            // and to build the open list. The template starts inactive so it stays hidden until
            // the list opens.
            d.captionText = Text("Label", g.transform);
            var template = UI("Template", g.transform).GetComponent<RectTransform>();
            template.gameObject.SetActive(false);
            d.template = template;
            // Options are added only when some were passed. Value stays 0, the first option, which
            // Show prints as dropdown 0 [a|b|c].
            if (options.Length > 0) d.AddOptions(new List<string>(options));
            return d;
        }

        static Slider Sld(string name, Transform parent, float min, float max, float value)
        {
            var s = UI<Slider>(name, parent);
            // min and max are set before value because Slider clamps value into the current range.
            // With the default 0..1 range, setting value 5 first would store 1 and keep it after
            // max became 10.
            s.minValue = min;
            s.maxValue = max;
            s.value = value;
            return s;
        }

        static RectTransform Size(GameObject g, float w, float h)
        {
            // Objects made by Go have a plain Transform, so one is added here. Only sizeDelta is
            // set; anchors and position stay as they were.
            var r = g.GetComponent<RectTransform>() ?? g.AddComponent<RectTransform>();
            r.sizeDelta = new Vector2(w, h);
            return r;
        }

        /// <summary>Matchmaker address and port from MATCHUP_SERVER ("host:port"); unset keeps the Matchmaker's own 127.0.0.1:20205.</summary>
        static void SetMatchmaker(MatchUp.Matchmaker mm)
        {
            var env = Environment.GetEnvironmentVariable("MATCHUP_SERVER");
            if (string.IsNullOrEmpty(env)) return;
            // Splitting at the last colon keeps any earlier colons in the host part: "myhost:7777"
            // gives matchmakerURL "myhost" and port 7777. A value without a colon makes colon -1,
            // and Substring(0, -1) throws ArgumentOutOfRangeException. A port that is not a number
            // makes int.Parse throw FormatException.
            int colon = env.LastIndexOf(':');
            mm.matchmakerURL = env.Substring(0, colon);
            mm.matchmakerPort = int.Parse(env.Substring(colon + 1));
        }
    }
}
