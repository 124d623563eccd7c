// Scene builders: stand in for the project's prefabs (preset VRM avatars, network players, UI items).
using System.Collections.Generic;
using Mirror;
using ObraLia;
using RootMotion.FinalIK;
using UnityEngine;
using UnityEngine.UI;
using VRM;

namespace Host.Scenes
{
    public static partial class SceneBuilders
    {
        /// <summary>
        /// Builds the reusable objects the scene builders clone or reference: preset VRM avatars,
        /// the networked player and several UI items. Prefab caches each one by name for the life
        /// of the process and builds it again only when the cached object has been destroyed, so
        /// callers share one instance. The player prefab carries its own copy of every preset
        /// avatar, made by the same BuildAvatar that makes the standalone avatar prefabs.
        /// AvatarNames fixes the avatar order: an index picks both the name and, at RobotAvatar,
        /// the extra robot lip sync component.
        /// </summary>
        static readonly string[] AvatarNames = { "Sakura", "Ren", "Hina", "Sora", "Robo", "Mei" };
        /// <summary>
        /// Index 4 is "Robo" in AvatarNames, so reordering that array changes which avatar gets the
        /// robot controller.
        /// </summary>
        const int RobotAvatar = 4;
        /// <summary>
        /// Keys are prefab names; avatars are stored as "Avatar_" plus their name.
        /// </summary>
        static readonly Dictionary<string, GameObject> prefabs = new();

        /// <summary>A prefab built once per process (rebuilt if something destroyed it).</summary>
        static GameObject Prefab(string name, System.Action<GameObject> build)
        {
            // The null check uses Unity's object equality, so a destroyed prefab counts as missing
            // and is rebuilt under the same key.
            if (prefabs.TryGetValue(name, out var p) && p != null) return p;
            // The build runs before the object is stored, so if build throws, nothing is cached
            // and the next call builds it again.
            p = Engine.CreatePrefab(name);
            build(p);
            return prefabs[name] = p;
        }

        /// <summary>
        /// An index outside 0–5 throws before anything is built.
        /// </summary>
        static VRMMeta AvatarPrefab(int i) => Prefab("Avatar_" + AvatarNames[i], g => BuildAvatar(g, i)).GetComponent<VRMMeta>();

        /// <summary>A VRM avatar: meta with a blank thumbnail, humanoid bones (VRIK finds its references from them), blend shapes, eyes, lip sync.</summary>
        static void BuildAvatar(GameObject g, int i)
        {
            // Every call creates a fresh meta object and thumbnail, so each avatar, including the
            // copies inside the player prefab, has its own.
            var meta = ScriptableObject.CreateInstance<VRMMetaObject>();
            meta.Thumbnail = new Texture2D(4, 4) { name = "thumb_" + AvatarNames[i] };
            g.AddComponent<VRMMeta>().Meta = meta;
            var t = g.transform;
            var hips = Go("Hips", t).transform;
            // Layout in root space: hips at 0.9, spine at 1.05, head at 1.5, and eyes at 1.56 and
            // 0.08 forward, 0.06 apart.
            hips.localPosition = new Vector3(0, 0.9f, 0);
            var spine = Go("Spine", hips).transform;
            spine.localPosition = new Vector3(0, 0.15f, 0);
            var head = Go("Head", spine).transform;
            head.localPosition = new Vector3(0, 0.45f, 0);
            var leftEye = Go("LeftEye", head).transform;
            leftEye.localPosition = new Vector3(-0.03f, 0.06f, 0.08f);
            var rightEye = Go("RightEye", head).transform;
            rightEye.localPosition = new Vector3(0.03f, 0.06f, 0.08f);
            // Each foot sits 0.82 below the hips, at height 0.08, with its toes 0.05 lower and 0.1
            // forward. The toes are the foot's only child, which SetBones reads with GetChild(0).
            Transform Leg(string side, float x)
            {
                var foot = Go(side + "Foot", hips).transform;
                foot.localPosition = new Vector3(x, -0.82f, 0);
                Go(side + "Toes", foot).transform.localPosition = new Vector3(0, -0.05f, 0.1f);
                return foot;
            }
            var lf = Leg("Left", -0.1f);
            var rf = Leg("Right", 0.1f);
            // The body renderer is added with no mesh assigned.
            Go("Body", t).AddComponent<SkinnedMeshRenderer>();
            var anim = g.AddComponent<Animator>();
            // The seven bones are assigned before VRIK is added on the next line.
            SetBones(anim, (HumanBodyBones.Hips, hips), (HumanBodyBones.Spine, spine), (HumanBodyBones.Head, head),
                (HumanBodyBones.LeftFoot, lf), (HumanBodyBones.RightFoot, rf),
                (HumanBodyBones.LeftToes, lf.GetChild(0)), (HumanBodyBones.RightToes, rf.GetChild(0)));
            g.AddComponent<VRIK>();
            var proxy = g.AddComponent<VRMBlendShapeProxy>();
            var look = g.AddComponent<VRMLookAtBoneApplyer>();
            look.LeftEye.Transform = leftEye;
            look.RightEye.Transform = rightEye;
            var lip = g.AddComponent<uLipSync.uLipSyncBlendShapeVRM>();
            // Five vowel entries, in A, I, U, E, O order, each with only its phoneme set.
            foreach (var v in new[] { "A", "I", "U", "E", "O" }) lip.blendShapes.Add(new uLipSync.uLipSyncBlendShape.BlendShapeInfo { phoneme = v });
            if (i == RobotAvatar)
            {
                // Only the robot avatar gets this controller, linked to the lip sync and blend
                // shape proxy components on the same object.
                var robot = g.AddComponent<ObraLiaRobotLipSyncController>();
                Set(robot, "uLipSyncBlendShape", lip);
                Set(robot, "blendShapeProxy", proxy);
            }
        }

        static void SetBones(Animator a, params (HumanBodyBones bone, Transform t)[] bones)
        {
            // A bone listed twice keeps its last transform.
            foreach (var (bone, t) in bones) a.bones[bone] = t;
        }

        /// <summary>The network player prefab of the Desktop/Mobile scenes.</summary>
        static GameObject PlayerPrefab() => Prefab("Player", g =>
        {
            // NetworkIdentity is added first, so the player's network components share an identity
            // on this object.
            g.AddComponent<NetworkIdentity>();
            var pm = g.AddComponent<ObraLiaPlayerManagerMirror>();
            g.AddComponent<ObraLiaPlayerTextChatManager>();
            Set(pm, "syncBackground", g.AddComponent<ObraLiaSyncBackgroundManager>());
            Set(pm, "imageSharing", g.AddComponent<ObraLiaImageSharingManager>());
            // The voice broadcast trigger is added to the player object itself and stored as the
            // recorder.
            Set(pm, "recorder", g.AddComponent<Dissonance.VoiceBroadcastTrigger>());
            var oam = g.AddComponent<OnlineAvatarManager>();
            var t = g.transform;
            Set(oam, "headIKTarget", Go("HeadIKTarget", t).transform);
            Set(oam, "pelvisIKTarget", Go("PelvisIKTarget", t).transform);
            var move = Go("VerticalMove", t);
            Set(oam, "avatarVerticalMove", move.transform);
            // The local player moves it (OnlineAvatarManager.Update), so its owner sends it.
            var moveSync = move.AddComponent<NetworkTransform>();
            moveSync.syncDirection = SyncDirection.ClientToServer;
            Set(oam, "verticalMoveNetworkTransform", moveSync);
            // Each preset avatar is built under VerticalMove. The list keeps AvatarNames order, so
            // entry i is the avatar with name i.
            var avatars = new List<GameObject>();
            for (int i = 0; i < AvatarNames.Length; i++)
            {
                var a = Go("Avatar_" + AvatarNames[i], move.transform);
                BuildAvatar(a, i);
                // All copies start inactive, so none is visible until one is switched on.
                a.SetActive(false);
                avatars.Add(a);
            }
            Set(oam, "onlineAvatars", avatars);
            var rig = Go("CameraRig", t, typeof(ObraLiaPlayerCameraManager));
            var cam = Go("Camera", rig.transform).AddComponent<Camera>();
            cam.tag = "MainCamera"; // the local player's camera is Camera.main in the room
            cam.transform.localPosition = new Vector3(0, 1.4f, 0.6f);
            // The camera sits 1.4 up and 0.6 forward of the player root and starts inactive.
            cam.gameObject.SetActive(false);
            Set(oam, "viewCamera", cam);
        });

        static ObraLiaThumbnailSelectionItem ThumbnailPrefab() => Prefab("Thumbnail", g =>
        {
            // RectTransform is added before the Image and the children, so the item is laid out as
            // UI.
            g.AddComponent<RectTransform>();
            g.AddComponent<Image>().sprite = Blank("thumbnail_frame");
            var item = g.AddComponent<ObraLiaThumbnailSelectionItem>();
            item.button = g.AddComponent<Button>();
            // The button uses the frame Image on the same object as its target graphic.
            item.button.targetGraphic = g.GetComponent<Image>();
            item.mainImage = Img("Image", g.transform);
            item.outline = Img("Outline", g.transform, Blank("thumbnail_outline"));
        }).GetComponent<ObraLiaThumbnailSelectionItem>();

        /// <summary>
        /// A page is 410×100, the same size as the selection viewport and content.
        /// </summary>
        static GameObject PagePrefab() => Prefab("Page", g => Size(g, 410, 100));

        /// <summary>
        /// The dot gets no sprite here; the selection manager holds the active and inactive dot
        /// sprites.
        /// </summary>
        static Image DotPrefab() => Prefab("Dot", g => { g.AddComponent<RectTransform>(); g.AddComponent<Image>(); }).GetComponent<Image>();

        static ChatLogUI ChatLogPrefab() => Prefab("ChatLog", g =>
        {
            g.AddComponent<RectTransform>();
            var c = g.AddComponent<ChatLogUI>();
            // The chat log has one bubble Image, with a right and a left bubble sprite kept
            // alongside it.
            Set(c, "background", Img("Bubble", g.transform));
            Set(c, "myBackgroundSprite", Blank("bubble_right"));
            Set(c, "otherBackgroundSprite", Blank("bubble_left"));
            Set(c, "nameText", Text("Name", g.transform));
            Set(c, "messageText", Text("Message", g.transform));
            Set(c, "privateText", Text("Private", g.transform));
        }).GetComponent<ChatLogUI>();

        static ObraLiaUserNameUI NamePlatePrefab() => Prefab("NamePlate", g =>
        {
            g.AddComponent<RectTransform>();
            var n = g.AddComponent<ObraLiaUserNameUI>();
            Set(n, "playerNameLabel", Text("Name", g.transform));
            Set(n, "voiceChatStateIndicator", Img("Voice", g.transform, Blank("voice_silent")));
            Set(n, "staffIconImage", Img("Staff", g.transform, Blank("staff_badge")));
            // Three speaking sprites in a fixed order, plus one silent sprite that is also the
            // indicator's starting sprite.
            Set(n, "speakingSprites", new[] { Blank("voice_speaking1"), Blank("voice_speaking2"), Blank("voice_speaking3") });
            Set(n, "notSpeakingSprite", Blank("voice_silent"));
            g.AddComponent<ContentSizeFitter>();
        }).GetComponent<ObraLiaUserNameUI>();

        static ImageSharingUI ImageSharingPrefab() => Prefab("ImageSharingProgress", g =>
        {
            g.AddComponent<RectTransform>();
            var u = g.AddComponent<ImageSharingUI>();
            var bar = Img("Bar", g.transform, Blank("progress_bar"));
            // A Filled image shows progress through its fill amount.
            bar.type = Image.Type.Filled;
            Set(u, "progressImage", bar);
            Set(u, "label", Text("Label", g.transform));
        }).GetComponent<ImageSharingUI>();
    }
}
