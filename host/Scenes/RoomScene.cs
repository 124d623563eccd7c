// Scene builders: stand in for the Desktop and Mobile Unity scenes (shared part once, platform parts after).
using ObraLia;
using UnityEngine;
using UnityEngine.UI;

namespace Host.Scenes
{
    public static partial class SceneBuilders
    {
        /// <summary>
        /// Builds one room scene, desktop or mobile, as a flat set of root objects: cameras, lip
        /// sync and voice, background, the avatar rig, a game manager with networking, the UI
        /// canvas and the event system. The shared parts are built once; the platform flag chooses
        /// the tracking root, the settings UI in each panel, and whether the mobile extras or the
        /// image converter is added. Order matters where a later step reads an earlier result.
        /// Tracking is built before AvatarManager is linked to it. HookTracking runs only after the
        /// head IK target and the limit exist. Each UI builder returns the manager that the game
        /// manager stores.
        /// </summary>
        static void BuildRoomScene(bool mobile)
        {
            // Cameras: the scene camera (off while a local player's own camera is on) and the own-avatar preview camera.
            var mainCam = Go("MainCamera").AddComponent<Camera>();
            mainCam.tag = "MainCamera";
            // The scene camera sits 1.3 up and 1.5 behind the origin. The player prefab's camera
            // has the same MainCamera tag but starts inactive.
            mainCam.transform.position = new Vector3(0, 1.3f, -1.5f);
            var myCam = Go("MyAvatarCamera").AddComponent<Camera>();
            // The preview camera is orthographic, has its own tag, and faces the scene from 1.5 in
            // front of the origin.
            myCam.tag = "MyAvatarCamera";
            myCam.orthographic = true;
            myCam.transform.position = new Vector3(0, 1.3f, 1.5f);

            // Audio lip sync (GameObject.Find("uLipSync")), its profiles in Resources, voice chat.
            var lipGo = Go("uLipSync", null, typeof(AudioSource));
            // Both profiles are registered in Resources under their own names, and the female one
            // is also the starting profile.
            var female = Profile("uLipSync-Profile-Female");
            Resources.Register("uLipSync-Profile-Male", Profile("uLipSync-Profile-Male"));
            Resources.Register("uLipSync-Profile-Female", female);
            lipGo.AddComponent<uLipSync.uLipSync>().profile = female;
            // The lip sync components share their object with the AudioSource added through Go.
            lipGo.AddComponent<uLipSync.uLipSyncMicrophone>();
            var dis = Go("Dissonance");
            dis.AddComponent<Dissonance.DissonanceComms>();
            dis.AddComponent<ObraLiaDissonanceManager>();
            dis.AddComponent<DissonanceTextChat>();

            // Background (preset or local image) behind everything.
            var bgCanvas = UI("Background", null, typeof(ObraLiaLocalFileManager), typeof(ObraLiaBackgroundManager));
            // The background image starts from Config's default background, so Config must be set
            // before this scene is built.
            var bgImage = Img("Image", bgCanvas.transform, Config.BackgroundConfig.defaultBackground);
            // The aspect ratio fitter is added to the background image's object.
            bgImage.gameObject.AddComponent<AspectRatioFitter>();
            Set(bgCanvas.GetComponent<ObraLiaBackgroundManager>(), "backgroundImage", bgImage);

            // Avatar rig: IK targets, height markers, offline avatar and the players' parent.
            var tracking = mobile ? BuildMobileTracking() : BuildDesktopTracking();
            var avatarRoot = Go("Avatar");
            var am = avatarRoot.AddComponent<AvatarManager>();
            var spawn = avatarRoot.AddComponent<ObraLiaAvatarSpawnManager>();
            var vrmRoot = Go("VRMRoot", avatarRoot.transform).transform;
            var rig = Go("IKRig", vrmRoot).transform;
            var headIK = Go("HeadIKTarget", rig).transform;
            var headTarget = Go("HeadTarget", headIK);
            var limit = headTarget.AddComponent<HeadTargetLimitAndCopy>();
            // The OpenSeeIKTarget is added only on desktop; HookTracking's desktop branch reads it
            // back from this object.
            if (!mobile) headTarget.AddComponent<OpenSee.OpenSeeIKTarget>();
            var pelvis = Go("PelvisIKTarget", rig).transform;
            var offline = Go("OfflineAvatar", vrmRoot).transform;
            var players = Go("Players", vrmRoot).transform;
            // Exactly one of the two tracking manager fields is non-null, depending on the
            // platform.
            Set(am, "faceTrackingManager", mobile ? tracking.GetComponent<FaceTrackingManager>() : null);
            Set(am, "openSeeFaceManager", mobile ? null : tracking.GetComponent<OpenSeeFaceManager>());
            Set(am, "ulipSync", lipGo.GetComponent<uLipSync.uLipSync>());
            am.offlineAvatarBase = offline;
            am.onlineAvatarBase = players;
            Set(am, "headIKTarget", headIK);
            Set(am, "headIKTargetWithOffset", headTarget.transform);
            Set(am, "pelvisIKTarget", pelvis);
            Set(am, "avatarVerticalMove", Go("VerticalMove", vrmRoot).transform);
            // Four marker objects go under the offline avatar. Example: "HeadPos" is stored as
            // "HeadPosObject", and "RootPos" as "RootObject".
            foreach (var m in new[] { "HeadPos", "FeetPos", "SpinePos", "RootPos" })
                Set(am, m == "RootPos" ? "RootObject" : m + "Object", Go(m, offline).transform);
            Set(am, "vrmRoot", vrmRoot);
            Set(spawn, "playerSpawnParent", players);
            // avatarManager and initialCamera are assigned directly; the spawn parent and
            // lookCenter go through Set.
            spawn.avatarManager = am;
            Set(spawn, "lookCenter", true);
            spawn.initialCamera = mainCam;
            // HookTracking runs last, after the head IK target and the limit component exist.
            HookTracking(tracking, limit, headIK, mobile);

            // Game manager: game/api/room managers, matchmaker, network manager and transport on one object.
            var gm = Go("GameManager");
            var game = gm.AddComponent<ObraLiaGameManager>();
            gm.AddComponent<ObraLiaApiManager>();
            var room = gm.AddComponent<ObraLiaRoomManager>();
            gm.AddComponent<AudioSource>();
            gm.AddComponent<InternetConnectionChecker>();
            SetMatchmaker(gm.AddComponent<MatchUp.Matchmaker>());
            var transport = gm.AddComponent<kcp2k.KcpTransport>();
            transport.Port = 0; // any free port: clients learn it from the match
            var net = gm.AddComponent<ObraLiaNetworkManager>();
            net.transport = transport;
            // The player prefab is built on first use here and taken from the cache afterwards.
            net.playerPrefab = PlayerPrefab();
            // Example: a MaxPlayerCount of 4 allows 5 connections.
            net.maxConnections = Config.RoomConfig.MaxPlayerCount + 1; // one over: the app itself refuses the extra player
            Go("SlackNotify", gm.transform, typeof(ObraLiaSlackNotify));
            Set(room, "joinAudioClip", Clip("se_join"));
            Set(room, "leaveAudioClip", Clip("se_leave"));
            // The same Config object that supplied the background and room size is handed to the
            // game manager.
            Set(game, "config", Config);

            // UI
            var canvas = UI("Canvas", null).transform;
            // The prepare, room and dialog UIs are added in that order, so under the canvas the
            // dialog draws above the room, and the room above the prepare screen.
            var prepare = BuildPrepare(canvas, mobile);
            var roomUI = BuildRoomUI(canvas, mobile);
            var dialog = BuildDialog(canvas);
            Set(game, "prepareEnterRoomUIManager", prepare);
            Set(game, "counselingRoom", roomUI);
            Set(game, "dialogUIManager", dialog);
            Go("EventSystem", null, typeof(UnityEngine.EventSystems.EventSystem));

            if (mobile) BuildMobileExtras(canvas, tracking);
            else Go("ImageConverter", null, typeof(ObraLiaImageConverter));
        }

        /// <summary>
        /// Creates a profile asset with only its name set.
        /// </summary>
        static uLipSync.Profile Profile(string name)
        {
            var p = ScriptableObject.CreateInstance<uLipSync.Profile>();
            p.name = name;
            return p;
        }

        /// <summary>
        /// Each clip is 4410 silent-format samples at 44100 Hz, mono, so it lasts 0.1 s.
        /// </summary>
        static AudioClip Clip(string name) => AudioClip.Create(name, 4410, 1, 44100, false);

        static ObraLiaPrepareEnterRoomUIManager BuildPrepare(Transform canvas, bool mobile)
        {
            var p = UI("Prepare", canvas).AddComponent<ObraLiaPrepareEnterRoomUIManager>();
            var t = p.transform;

            // The login panel has ID and password fields, each with a required mark, a login
            // button, a version label and a remember toggle.
            var login = UI("Login", t).AddComponent<ObraLiaLoginUIManager>();
            var lt = login.transform;
            Set(login, "emailInputField", Input("IdInput", lt));
            Set(login, "emailRequireInputImage", Img("IdRequired", lt, Blank("required_mark")));
            Set(login, "passwordInputField", Input("PasswordInput", lt));
            Set(login, "passwordRequireInputImage", Img("PasswordRequired", lt, Blank("required_mark")));
            Set(login, "loginButton", Btn("LoginButton", lt, "ログインする"));
            Set(login, "versionLabel", Text("Version", lt));
            Set(login, "loginInfoMemorizeToggle", Tog("Remember", lt));

            Set(p, "loginUI", login);
            // The avatar selection has no add-file button; the background selection has one.
            Set(p, "avatarSelectionUI", Selection("AvatarSelect", t, false));
            Set(p, "backgroundSelectionUI", Selection("BackgroundSelect", t, true));

            var enter = UI("EnterRoom", t).AddComponent<ObraLiaEnterRoomUIManager>();
            var et = enter.transform;
            Set(enter, "roomIdLabel", Text("RoomId", et));
            Set(enter, "nicknameInputField", Input("NicknameInput", et));
            Set(enter, "nickNameRequireInputImage", Img("NicknameRequired", et, Blank("required_mark")));
            Set(enter, "commentInputField", Input("CommentInput", et));
            Set(enter, "commentDisableImage", Img("CommentDisabled", et, Blank("comment_disabled")));
            Set(enter, "enterRoomButton", Btn("EnterButton", et, "入室"));
            Set(p, "enterRoomUI", enter);

            var phases = UI("Phases", t).transform;
            // The four indicators follow the phase order Login, Avatar, Background, EnterRoom.
            var indicators = new[] { Btn("Login", phases), Btn("Avatar", phases), Btn("Background", phases), Btn("EnterRoom", phases) };
            foreach (var b in indicators) b.gameObject.SetActive(false); // shown by UpdatePhaseIndicator
            Set(p, "phaseIndicators", indicators);
            Set(p, "previousPhaseIndicatorSprite", Blank("phase_previous"));
            Set(p, "currentPhaseIndicatorSprite", Blank("phase_current"));
            Set(p, "followingPhaseIndicatorSprite", Blank("phase_following"));
            Set(p, "OpenSettingButton", Btn("SettingButton", t, null, Blank("icon_settings")));
            var settings = UI("Settings", t);
            // Mobile gets the quality UI. Desktop gets the full settings panel, and its returned
            // close button is not kept here.
            if (mobile) PerformanceOptionUI(settings.transform);
            else SettingsPanel(settings);
            // The settings panel starts hidden, and the prepare manager holds its RectTransform.
            settings.SetActive(false);
            Set(p, "settingPanel", settings.GetComponent<RectTransform>());
            return p;
        }

        /// <summary>Thumbnail selection screen (avatars; backgrounds with the add-file button).</summary>
        static ObraLiaItemSelectionUIManager Selection(string name, Transform parent, bool addFile)
        {
            var g = UI(name, parent);
            var sel = g.AddComponent<ObraLiaItemSelectionUIManager>();
            var thumbs = g.AddComponent<ObraLiaThumbnailSelectionManager>();
            var scroll = UI<ScrollRect>("Scroll", g.transform);
            // The viewport and content are both 410×100, matching the page prefab, and thumbnails
            // are spaced 10 apart in a horizontal row.
            var viewport = Size(UI("Viewport", scroll.transform), 410, 100);
            var content = UI("Content", viewport, typeof(HorizontalLayoutGroup));
            Size(content, 410, 100);
            content.GetComponent<HorizontalLayoutGroup>().spacing = 10;
            // The ScrollRect's own viewport and content are set directly, apart from the links
            // given to the thumbnail manager.
            scroll.viewport = viewport;
            scroll.content = content.GetComponent<RectTransform>();
            Set(thumbs, "scrollRect", scroll);
            Set(thumbs, "thumbnailParent", content);
            Set(thumbs, "thumbnailPrefab", ThumbnailPrefab());
            Set(thumbs, "pagePrefab", PagePrefab());
            Set(thumbs, "prevPageButton", Btn("PrevButton", g.transform, null, Blank("arrow_prev")));
            Set(thumbs, "nextPageButton", Btn("NextButton", g.transform, null, Blank("arrow_next")));
            Set(thumbs, "dotParent", UI("Dots", g.transform));
            Set(thumbs, "dotPrefab", DotPrefab());
            Set(thumbs, "activeDotSprite", Blank("dot_active"));
            Set(thumbs, "inactiveDotSprite", Blank("dot_inactive"));
            Set(sel, "thumbnailSelectionManager", thumbs);
            Set(sel, "decideButton", Btn("DecideButton", g.transform, "決定"));
            // Without addFile, the add-file button is never created or linked.
            if (addFile) Set(sel, "addFileButton", Btn("AddFileButton", g.transform, "ファイルを追加"));
            return sel;
        }

        static ObraLiaCounselingRoomUIManager BuildRoomUI(Transform canvas, bool mobile)
        {
            var g = UI("Room", canvas);
            // The room UI starts inactive.
            g.SetActive(false);
            var t = g.transform;
            g.AddComponent<ObraLiaChatManager>();
            g.AddComponent<ObraLiaChatLogExporter>();
            var r = g.AddComponent<ObraLiaCounselingRoomUIManager>();
            var voice = g.AddComponent<ObraLiaVoiceChatUIManager>();

            var chatButton = Btn("ChatButton", t, null, Blank("icon_chat"));
            Set(r, "openChatButton", chatButton);
            // The badge is a child of the chat button, so it moves and hides with it.
            var badge = Img("Badge", chatButton.transform, Blank("badge_new"));
            Set(r, "chatButtonBadge", badge.gameObject);
            Set(r, "openSettingButton", Btn("SettingButton", t, null, Blank("icon_settings")));
            Set(r, "leaveButton", Btn("LeaveButton", t, "退室"));
            Set(r, "chatPanel", ChatPanel(t));
            var preview = UI("Preview", t).transform;
            var previewBg = Img("PreviewBackground", preview);
            previewBg.gameObject.AddComponent<AspectRatioFitter>();
            Set(r, "myPreviewBackground", previewBg);
            var settings = UI("Settings", t);
            if (mobile) PerformanceOptionUI(settings.transform);
            else Set(r, "closeSettingButton", SettingsPanel(settings));
            Set(r, "settingPanel", settings);

            Set(voice, "muteButton", Btn("MuteButton", t, null, Blank("mic_normal")));
            Set(voice, "volumeIndicatorBackground", Img("VolumeBackground", t, Blank("volume_background")));
            var vol = Img("Volume", t, Blank("mic_normal"));
            // A Filled image shows the volume level through its fill amount.
            vol.type = Image.Type.Filled;
            Set(voice, "volumeIndicator", vol);
            Set(voice, "micNormalSprite", Blank("mic_normal"));
            Set(voice, "micMuteSprite", Blank("mic_mute"));

            var facial = UI("Facial", t).AddComponent<ObraLiaFacialUIManager>();
            var ft = facial.transform;
            // On mobile the facial buttons go into a FacialPanel under a toggle button. On desktop
            // they sit directly under the Facial object.
            if (mobile)
            {
                Set(facial, "toggleButton", Btn("FacialToggle", ft, null, Blank("icon_facial")));
                ft = UI("FacialPanel", ft).transform;
                Set(facial, "facialPanel", ft.GetComponent<RectTransform>());
            }
            // Five facial buttons in the order Angry, Sorrow, Fun, Joy, Neutral.
            Set(facial, "facialButtons", new[] { Btn("Angry", ft, "怒"), Btn("Sorrow", ft, "哀"), Btn("Fun", ft, "楽"), Btn("Joy", ft, "喜"), Btn("Neutral", ft, "普") });

            var plates = UI("NamePlates", t).AddComponent<ObraLiaUserNameUIManager>();
            Set(plates, "userNamePrefab", NamePlatePrefab());
            // Name plates are rooted at the manager's own RectTransform.
            Set(plates, "nameUIRoot", plates.GetComponent<RectTransform>());
            var share = UI("ImageSharing", t).AddComponent<ObraLiaImageSharingUIManager>();
            Set(share, "uiPrefab", ImageSharingPrefab());
            // Progress items are parented to the manager's own RectTransform.
            Set(share, "uiParent", share.GetComponent<RectTransform>());
            return r;
        }

        static ObraLiaChatUIManager ChatPanel(Transform parent)
        {
            var g = UI("Chat", parent);
            var c = g.AddComponent<ObraLiaChatUIManager>();
            var t = g.transform;
            Set(c, "chatGroupRoot", g);
            var scroll = UI<ScrollRect>("Scroll", t);
            var log = UI("Log", scroll.transform);
            scroll.content = log.GetComponent<RectTransform>();
            Set(c, "scrollView", scroll);
            Set(c, "logArea", log.GetComponent<RectTransform>());
            Set(c, "chatLogPrefab", ChatLogPrefab());
            Set(c, "chatInputField", Input("Input", t));
            Set(c, "privateSendToggle", Tog("Toggle", UI("Private", t).transform));
            // The send target dropdown starts with one option label. A Content object is made
            // inside its template and linked separately.
            var drop = Drop("Dropdown", UI("Target", t).transform, "全員に送信する");
            Set(c, "sendTargetDropdown", drop);
            var content = UI("Content", drop.template);
            Set(c, "sendTargetDropdownTempaleteContent", content.GetComponent<RectTransform>());
            Set(c, "sendChatButton", Btn("SendButton", t, "送信"));
            Set(c, "closeButton", Btn("CloseButton", t, null, Blank("icon_close")));
            return c;
        }

        /// <summary>
        /// Group1 holds one OK button and Group2 holds OK and Cancel. Both OK buttons are named
        /// "OK" but live under different groups.
        /// </summary>
        static ObraLiaDialogUIManager BuildDialog(Transform canvas)
        {
            var d = UI("Dialog", canvas).AddComponent<ObraLiaDialogUIManager>();
            var b = UI("Base", d.transform);
            Set(d, "baseElement", b);
            Set(d, "bodyText", Text("Body", b.transform));
            var g1 = UI("Group1", b.transform);
            Set(d, "buttonGroup1", g1);
            Set(d, "okButton1", Btn("OK", g1.transform, "OK"));
            var g2 = UI("Group2", b.transform);
            Set(d, "buttonGroup2", g2);
            Set(d, "okButton2", Btn("OK", g2.transform, "OK"));
            Set(d, "cancelButton", Btn("Cancel", g2.transform, "キャンセル"));
            return d;
        }
    }
}
