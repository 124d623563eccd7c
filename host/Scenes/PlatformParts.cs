// Scene builders: stand in for the platform-only parts of the Desktop scene (OpenSeeFace, settings) and the
// Mobile scene (ML Kit tracking, tracking UI, performance, restart, permissions).
using ObraLia;
using UnityEngine;
using UnityEngine.UI;

namespace Host.Scenes
{
    public static partial class SceneBuilders
    {
        /// <summary>
        /// Builds the tracking objects for the two room layouts and the mobile-only UI, then links
        /// them to each other and to the room rig. BuildDesktopTracking or BuildMobileTracking
        /// makes the tracking root first. HookTracking then needs that root together with the limit
        /// component and head IK transform made by the room builder. BuildMobileExtras needs the
        /// mobile root's FaceTrackingManager. SettingsPanel and PerformanceOptionUI fill a settings
        /// panel the caller has already created: the first for desktop, the second for mobile. Each
        /// Set call names the receiving member as a string, so that string and the member's name
        /// must change together.
        /// </summary>
        static GameObject BuildDesktopTracking()
        {
            // The launcher and the driver come in through Go's component list; the manager is
            // added afterwards, and both are read back with GetComponent from this same object.
            var g = Go("OpenSeeFace", null, typeof(OpenSee.OpenSeeLauncher), typeof(OpenSeeVRMDriver));
            var osf = g.AddComponent<OpenSeeFaceManager>();
            var options = UI("Options", g.transform);
            // The options object is hidden from the start, but its three dropdowns still exist
            // under it, so the manager gets real targets.
            options.SetActive(false);
            Set(osf, "cameraDeviceDropDown", Drop("CameraDevice", options.transform));
            Set(osf, "cameraResolutionDropdown", Drop("Resolution", options.transform));
            Set(osf, "fpsSelectDropDown", Drop("FrameRate", options.transform));
            Set(osf, "launcher", g.GetComponent<OpenSee.OpenSeeLauncher>());
            Set(osf, "vrmDriver", g.GetComponent<OpenSeeVRMDriver>());
            return g;
        }

        static GameObject BuildMobileTracking()
        {
            // The manager must stay on this object, because HookTracking and BuildMobileExtras
            // find it with GetComponent on the returned root.
            var g = Go("FaceTracking", null, typeof(FaceDetectionController));
            g.AddComponent<FaceTrackingManager>();
            return g;
        }

        /// <summary>The tracked head (written by the tracker) is copied, within limits, onto the head IK target.</summary>
        static void HookTracking(GameObject tracking, HeadTargetLimitAndCopy limit, Transform headIK, bool mobile)
        {
            // TrackedHead is a sibling of the head IK target under the same parent, so source and
            // target share one space. The tracker writes the source, and the limit copies it to
            // headIK.
            var tracked = Go("TrackedHead", headIK.parent).transform;
            Set(limit, "source", tracked);
            Set(limit, "target", headIK);
            // On desktop the manager gets the OpenSeeIKTarget from the limit's object; the room
            // builder adds that component only when not mobile, so it is present whenever this
            // branch runs.
            if (mobile) Set(tracking.GetComponent<FaceTrackingManager>(), "headTarget", tracked);
            else Set(tracking.GetComponent<OpenSeeFaceManager>(), "ikTarget", limit.GetComponent<OpenSee.OpenSeeIKTarget>());
        }

        /// <summary>Desktop settings panel (window, camera, tracking, microphone, lip sync); returns its close button.</summary>
        static Button SettingsPanel(GameObject panel)
        {
            var t = panel.transform;
            // The three tracking dropdowns are assigned directly as members; all the other parts
            // are passed through Set.
            var s = panel.AddComponent<ObraLiaSettingsUIManager>();
            // The returned close button is stored by the room UI; the prepare screen discards it.
            var close = Btn("CloseButton", t, null, Blank("icon_close"));
            Set(s, "closeButton", close);
            Set(s, "windowSizeDropdown", Drop("WindowSize", t));
            s.cameraDeviceDropdown = Drop("Camera", t);
            s.trackingResolutionDropdown = Drop("Resolution", t);
            s.trackingFrameRateDropdown = Drop("FrameRate", t);
            Set(s, "cameraCalibrationButton", Btn("CalibrationButton", t, "キャリブレーション"));
            Set(s, "cameraRestartButton", Btn("RestartCameraButton", t, "カメラ再起動"));
            Set(s, "microphoneDropdown", Drop("Microphone", t));
            Set(s, "lipSyncTypeDropdown", Drop("LipSync", t));
            Set(s, "microphoneRestartButton", Btn("RestartMicrophoneButton", t, "マイク再起動"));
            return close;
        }

        /// <summary>Mobile graphics quality UI inside a settings panel.</summary>
        static void PerformanceOptionUI(Transform parent)
        {
            // The open button sits on the Performance object itself, while the dropdown and the
            // close button go inside the Panel that is passed as performanceOption.
            var u = UI("Performance", parent).AddComponent<ObraLiaPerformanceOptionUIManager>();
            Set(u, "openSettingButton", Btn("OpenButton", u.transform, "画質設定"));
            var panel = UI("Panel", u.transform);
            Set(u, "performanceOption", panel);
            // The dropdown gets three option labels in a fixed order.
            Set(u, "performanceOptionsDropdown", Drop("Dropdown", panel.transform, "高画質", "標準", "低画質"));
            Set(u, "closeSettingButton", Btn("CloseButton", panel.transform, null, Blank("icon_close")));
        }

        static void BuildMobileExtras(Transform canvas, GameObject tracking)
        {
            // The tracking root must come from BuildMobileTracking. Otherwise GetComponent returns
            // null, and every link to ftm below receives null.
            var ftm = tracking.GetComponent<FaceTrackingManager>();

            // Tracking UI: settings panel with sliders and buttons, long-press calibration, face-not-found marker.
            var ui = UI("Tracking", canvas).AddComponent<TrackingUIManager>();
            var t = ui.transform;
            Set(ui, "faceTrackingManager", ftm);
            // The long-press object is created with an Image before LongPressButton is added, and
            // it must be held for 1 second.
            var press = UI("LongPress", t, typeof(Image)).AddComponent<LongPressButton>();
            Set(press, "requiredHoldTime", 1f);
            Set(ui, "calibrationLongPressButton", press);
            Set(ui, "SettingPanelButton", Btn("SettingButton", t, null, Blank("icon_tracking")));
            var panel = UI("Panel", t);
            var pt = panel.transform;
            Set(ui, "SettingPanel", panel);
            Set(ui, "calibrationButton", Btn("CalibrationButton", pt, "キャリブレーション"));
            Set(ui, "mirrorButton", Btn("MirrorButton", pt, "ミラー"));
            Set(ui, "restartCamera", Btn("RestartCameraButton", pt, "カメラ再起動"));
            Set(ui, "set60fps", Btn("60fpsButton", pt, "60FPS"));
            Set(ui, "set30fps", Btn("30fpsButton", pt, "30FPS"));
            // Each slider starts at the manager's current value. The thresholds range from 0 to 1,
            // both smoothing sliders are capped at 0.95, and the movement multiplier goes from 0
            // to 1.9.
            Set(ui, "eyeOpenThresholdSlider", Sld("EyeOpen", pt, 0, 1, ftm.EyeOpenThreshold));
            Set(ui, "eyeCloseThresholdSlider", Sld("EyeClose", pt, 0, 1, ftm.EyeCloseThreshold));
            Set(ui, "mouthOpenThresholdSlider", Sld("MouthOpen", pt, 0, 1, ftm.MouthOpenThreshold));
            Set(ui, "mouthCloseThresholdSkider", Sld("MouthClose", pt, 0, 1, ftm.MouthCloseThreshold));
            Set(ui, "smoothSlider", Sld("Smooth", pt, 0, 0.95f, ftm.Smooth));
            Set(ui, "eyeSmoothSlider", Sld("EyeSmooth", pt, 0, 0.95f, ftm.EyeSmooth));
            Set(ui, "movementMultiplierSlider", Sld("MovementMultiplier", pt, 0, 1.9f, ftm.MovementMultiplier));
            Set(ui, "faceDistanceText", Text("FaceDistance", pt));
            // The Quality container is made inside the tracking panel here and is filled with the
            // three performance buttons further down.
            var perf = UI("Quality", pt).transform;
            Set(ui, "_failedFaceDetection", Img("FaceNotFound", t, Blank("face_not_found")).gameObject);
            Set(ui, "debugObjects", UI("DebugObjects", t));
            Set(ui, "lunarConsole", UI("LunarConsole", t));
            // The link goes both ways: the tracking UI holds the face tracking manager, and the
            // manager holds the tracking UI.
            Set(ftm, "trackingUIManager", ui);

            // The plugin receiver sits on its own root object and holds both the tracking manager
            // and the tracking UI.
            var ml = Go("ExecFromMLKitPlugin").AddComponent<ExecFromMLKitPlugin>();
            Set(ml, "faceTrackingManager", ftm);
            Set(ml, "trackingUIManager", ui);

            // Render texture sizes per quality option (buttons in the tracking panel, dropdowns in the settings panels).
            var pm = Go("PerformanceManager").AddComponent<ObraLiaMobilePerformanceManager>();
            // The textures are 1024×1024 and 960×540, each with a 24-bit depth buffer. The same
            // texture objects go to the performance manager and to the two RawImage views below.
            var myselfRT = new RenderTexture(1024, 1024, 24) { name = "MobileMyselfRT" };
            var othersRT = new RenderTexture(960, 540, 24) { name = "MobileOtherAvatarRT" };
            Set(pm, "mobileMyselfRT", myselfRT);
            Set(pm, "mobileOtherAvatarRT", othersRT);
            UI<RawImage>("MyselfView", canvas).texture = myselfRT; // the views that show the render textures
            UI<RawImage>("OthersView", canvas).texture = othersRT;
            Set(pm, "highButton", Btn("High", perf, "高"));
            Set(pm, "middleButton", Btn("Middle", perf, "中"));
            Set(pm, "lowBotton", Btn("Low", perf, "低"));

            // Restart cover on top of everything, permissions.
            var cover = Img("RestartCover", canvas, Blank("restart_cover"));
            // The cover starts hidden. It is added under the canvas after the views, so it is
            // drawn above them.
            cover.gameObject.SetActive(false);
            Set(Go("RestartManager").AddComponent<ObraLiaRestartManager>(), "restartCover", cover.gameObject);
            // The permissions component gets a root object of its own, with no links.
            Go("Permissions", null, typeof(ObraLiaRequestPermissions));
        }
    }
}
