// Scene builders: stand in for the Unity sample scene of the simple multiplayer test (OnGUI rooms).
using Mirror;
using UnityEngine;

namespace Host.Scenes
{
    public static partial class SceneBuilders
    {
        static void Simple()
        {
            var cam = Go("MainCamera").AddComponent<Camera>();
            // The MainCamera tag is what Camera.main looks up. The camera is placed 8 up and 12
            // back from the origin.
            cam.tag = "MainCamera";
            cam.transform.position = new Vector3(0, 8, -12);

            // All networking pieces share one object: the matchmaker (pointed at MATCHUP_SERVER
            // when set), the controller, the KCP transport, and the manager that uses that
            // transport.
            var net = Go("NetworkManager");
            SetMatchmaker(net.AddComponent<MatchUp.Matchmaker>());
            var controller = net.AddComponent<SimpleMultiplayerController>();
            var transport = net.AddComponent<kcp2k.KcpTransport>();
            transport.Port = 0; // any free port: clients learn it from the match
            var manager = net.AddComponent<CustomNetworkManager>();
            manager.transport = transport;
            // This is the same 4 as roomConfig.maxPlayerCount in BuildConfig, but it is set
            // separately here.
            manager.maxConnections = 4;
            // The player template carries a NetworkIdentity, a NetworkTransform that Show prints
            // as position and rotation, and the test player script. Its child camera sits 1.5 up
            // and is handed to the script's myCamera field through Set.
            manager.playerPrefab = Prefab("SimplePlayer", g =>
            {
                g.AddComponent<NetworkIdentity>();
                g.AddComponent<NetworkTransform>();
                var p = g.AddComponent<MirrorPlayerTest>();
                var c = Go("Camera", g.transform).AddComponent<Camera>();
                c.transform.localPosition = new Vector3(0, 1.5f, 0);
                Set(p, "myCamera", c);
            });
            var spawner = Go("CircleSpawner").AddComponent<CircleSpawner>();
            spawner.networkManager = manager;
            Go("GUI").AddComponent<SimpleMultiplayerGUI>().multiplayerController = controller;
            var label = Go("Readme").AddComponent<GUILabelFromText>();
            // The readme text and background are made in code and named, so they can be told apart
            // in output.
            label.textFile = new TextAsset("Simple multiplayer test: type a room id and a nickname, then CreateRoom or JoinRoom.") { name = "SimpleReadme" };
            label.textBackground = new Texture2D(4, 4) { name = "label_background" };
            label.position = new Vector2(10, 250);

            var dis = Go("Dissonance");
            // DissonanceComms registers the relay message handlers in its Awake, so voice levels
            // and text work as soon as this object exists.
            dis.AddComponent<Dissonance.DissonanceComms>();
            dis.AddComponent<MuteController>();
            dis.AddComponent<DissonanceTextChat>();
            Go("PlatformManager").AddComponent<PlatformManager>();
            Go("MicPermission").AddComponent<MicPermission>();
            Go("SetVRMBlendShape").AddComponent<SetVRMBlendShape>();
        }
    }
}
