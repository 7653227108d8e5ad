/*
 * Builds the game's world in code, playing the part of saved scenes and prefabs. Register builds
 * five prefabs into static fields and then maps each scene name to a builder method. Each builder
 * runs when its scene loads: it creates named objects, attaches the game's components and fills
 * their serialized fields, either directly or by reflection through Set and FieldOf. Small helpers
 * each add one piece and return it, so calls nest. The prefab fields must be filled before any
 * builder runs, because the builders hand those prefabs to spawning components and to the menu's
 * prefab lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FENRIVIA.RealTime;
using UnityEngine;
using UnityEngine.UI;
using UnityStandIn;
using Mode = FENRIVIA.RealTime.NetworkTransform.TransformSyncMode;

namespace Host
{
    /// <summary>
    /// The prefabs and the scene builders: only the objects, components and field values the
    /// scripts use, as the Unity editor would have saved them. Every player builds the same
    /// names in the same order, so scene objects and behaviours get the same ids everywhere.
    /// </summary>
    internal static class Scenes
    {
        /// <summary>
        /// Prefab templates shared by reference with every scene that spawns them. They are null
        /// until BuildPrefabs runs.
        /// </summary>
        private static GameObject _box;
        private static GameObject _player;
        private static GameObject _enemy;
        private static GameObject _cube;
        private static GameObject _paddle;

        /// <summary>
        /// Builds the prefabs once and registers a builder for each scene name (index = order).
        /// </summary>
        public static void Register()
        {
            // Prefabs come first: builders read these fields when their scene loads, and the menu
            // is loaded right after Register.
            BuildPrefabs();
            Engine.RegisterScene("menu", Menu);
            Engine.RegisterScene("boxes", Boxes);
            Engine.RegisterScene("movement", Movement);
            Engine.RegisterScene("rpg_movement", RpgMovement);
            Engine.RegisterScene("ownership", Ownership);
            Engine.RegisterScene("pingpong", Pingpong);
            Engine.RegisterScene("game_lobby", GameLobby);
            Engine.RegisterScene("game_room", GameRoomScene);
        }

        /// <summary>
        /// The field of that name on the type or a base type, public or private.
        /// </summary>
        internal static FieldInfo FieldOf(Type type, string name)
        {
            // DeclaredOnly plus the walk up BaseType is needed because GetField on a derived type
            // does not return private fields declared on its base classes. Each level is asked on
            // its own, and the nearest declaration wins if two levels share a name.
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null; t = t.BaseType)
            {
                FieldInfo field = t.GetField(name, flags);
                if (field != null)
                {
                    return field;
                }
            }
            // The exception names the starting type, not the base where the search ended; through
            // the host's field command it is caught and printed as a failed command.
            throw new MissingFieldException(type.Name, name);
        }

        /// <summary>
        /// Sets a private [SerializeField] field by name, as Unity's scene loading does.
        /// </summary>
        private static void Set(object target, string name, object value)
        {
            FieldOf(target.GetType(), name).SetValue(target, value);
        }

        private static GameObject Obj(string name, float x = 0, float y = 0, float z = 0, GameObject parent = null)
        {
            var go = new GameObject(name);
            if (parent != null)
            {
                // Parenting comes before the position, and transform.position is in world space,
                // so the given coordinates are world coordinates rather than offsets from the
                // parent.
                go.transform.parent = parent.transform;
            }
            go.transform.position = new Vector3(x, y, z);
            return go;
        }

        private static GameObject Tagged(GameObject go, string tag)
        {
            go.tag = tag;
            return go;
        }

        /// <summary>
        /// A NetworkIdentity with its own asset id (the object's name, unique over all of them);
        /// local authority or master-owned.
        /// </summary>
        private static GameObject Identity(GameObject go, bool local = false)
        {
            var identity = go.AddComponent<NetworkIdentity>();
            // True lets the owning player drive the object; false leaves it to the master.
            identity.LocalPlayerAuthority = local;
            // _assetId is a private field, so it is written by reflection, just as a serialized
            // value would be loaded.
            Set(identity, "_assetId", go.name);
            return go;
        }

        private static void Sync(GameObject go, Mode mode)
        {
            go.AddComponent<NetworkTransform>().SyncMode = mode;
        }

        private static BoxCollider Box(GameObject go, Vector3 size, bool trigger = false)
        {
            var box = go.AddComponent<BoxCollider>();
            box.size = size;
            box.isTrigger = trigger;
            return box;
        }

        private static Text Label(string name, string text = "", GameObject parent = null)
        {
            var label = Obj(name, parent: parent).AddComponent<Text>();
            label.text = text;
            return label;
        }

        private static InputField Field(string name, GameObject parent = null)
        {
            return Obj(name, parent: parent).AddComponent<InputField>();
        }

        /// <summary>
        /// A Button whose onClick calls the method, as wired in the inspector.
        /// </summary>
        private static Button Btn(string name, Action onClick, GameObject parent = null)
        {
            var button = Obj(name, parent: parent).AddComponent<Button>();
            if (onClick != null)
            {
                // The lambda adapts the Action to a listener. With a null onClick the button gets
                // no listener here; Demo's Menu button, for example, wires its own afterwards.
                button.onClick.AddListener(() => onClick());
            }
            return button;
        }

        /// <summary>
        /// What every demo scene has: a camera tagged MainCamera and the Menu button.
        /// </summary>
        private static GameObject Demo(float x, float y, float z, float pitch = 0)
        {
            var camera = Tagged(Obj("Main Camera", x, y, z), "MainCamera");
            // Pitch turns the camera about the x axis in degrees: 0 looks ahead, 90 looks straight
            // down.
            camera.transform.rotation = Quaternion.Euler(pitch, 0, 0);
            camera.AddComponent<Camera>();
            Button menu = Btn("Menu", null);
            // The ToMenu sits on the Menu button's own object, and the listener added next
            // captures it, so a click reaches that instance.
            var toMenu = menu.gameObject.AddComponent<ToMenu>();
            menu.onClick.AddListener(() => toMenu.OnToMenuButton());
            return camera;
        }

        /// <summary>
        /// A large flat floor on the Floor layer, its top at y 0.
        /// </summary>
        private static void Floor()
        {
            var floor = Obj("Floor");
            floor.layer = LayerMask.NameToLayer("Floor");
            // The box is 0.1 tall and centred at y -0.05, so it spans y -0.1 to 0.
            Box(floor, new Vector3(100, 0.1f, 100)).center = new Vector3(0, -0.05f, 0);
        }

        private static void BuildPrefabs()
        {
            // The box prefab has a master-owned identity, since local is left false.
            _box = Identity(Engine.CreatePrefab("Box"));
            Sync(_box, Mode.SyncTransform);
            _box.AddComponent<BoxCollider>();

            // The player prefab is tagged Player and gets local player authority, so its owner
            // moves it.
            _player = Identity(Tagged(Engine.CreatePrefab("Player"), "Player"), true);
            _player.AddComponent<CharacterController>();
            Sync(_player, Mode.SyncCharacterController);
            _player.AddComponent<Animator>();
            _player.AddComponent<AudioSource>();
            _player.AddComponent<PlayerMovement>();
            _player.AddComponent<PlayerHealth>();

            _enemy = Identity(Tagged(Engine.CreatePrefab("Enemy"), "Enemy"));
            _enemy.AddComponent<NavMeshAgent>();
            // The death clip that the trigger Dead plays calls StartSinking by an animation event as it ends.
            Animator animator = _enemy.AddComponent<Animator>();
            (animator.ClipTrigger, animator.ClipEvent, animator.ClipLength) = ("Dead", "StartSinking", 1f);
            _enemy.AddComponent<AudioSource>();
            _enemy.AddComponent<CapsuleCollider>();
            // A trigger sphere of radius 1 added beside the solid capsule, so it reports overlaps
            // without blocking movement.
            var range = _enemy.AddComponent<SphereCollider>();
            range.isTrigger = true;
            range.radius = 1f;
            Obj("HitParticles", parent: _enemy).AddComponent<ParticleSystem>();
            _enemy.AddComponent<EnemyMovement>();
            // The death clip is named Death, which is the name Show prints for the AudioSource's
            // clip once it is assigned.
            _enemy.AddComponent<EnemyHealth>().deathClip = new AudioClip { name = "Death" };
            _enemy.AddComponent<EnemyAttack>();
            Sync(_enemy, Mode.SyncTransform);

            _cube = Identity(Engine.CreatePrefab("Cube"), true);
            Sync(_cube, Mode.SyncTransform);
            _cube.AddComponent<MeshRenderer>();
            _cube.AddComponent<BoxCollider>();
            _cube.AddComponent<ObjectColor>();
            // The OwnerText child carries the TextMesh, and the cube's ObjectMouseEvent holds a
            // reference to it.
            _cube.AddComponent<ObjectMouseEvent>().textMesh = Obj("OwnerText", parent: _cube).AddComponent<TextMesh>();

            _paddle = Identity(Engine.CreatePrefab("Paddle"), true);
            Sync(_paddle, Mode.SyncTransform);
            _paddle.AddComponent<MeshRenderer>();
            // The paddle's collider is 0.5 wide, 2 tall and 1 deep.
            Box(_paddle, new Vector3(0.5f, 2, 1));
            _paddle.AddComponent<PingpongPlayer>();
        }

        private static void Menu()
        {
            // The manager comes first, so that on a return to the menu the new one has destroyed
            // itself before MenuControl and SettingControl look for the kept one.
            var managerObject = Obj("NetworkManager");
            var manager = managerObject.AddComponent<NetworkManager>();
            // The private offline scene points back to "menu".
            Set(manager, "_offlineScene", "menu");
            Set(manager, "_logLevel", Haste.LogLevel.Info);
            managerObject.AddComponent<NetworkManagerHUD>();

            var control = Obj("MenuControl").AddComponent<MenuControl>();
            control.message = Label("Message");
            control.url = Field("url");
            control.appkey = Field("appkey");
            control.id = Field("id");
            // Each tuple gives a button its name, the demo type stored with it in a
            // DemoButtonPair, and the MenuControl method its click calls. The button named
            // GameRoom is paired with DemoType.ChatRoom.
            var demos = new (string Name, DemoType Type, Action Pick)[]
            {
                ("Boxes", DemoType.Boxes, control.DemoBoxes),
                ("Movement", DemoType.Movement, control.Movement),
                ("RPGMovement", DemoType.RpgMovement, control.RPGMovement),
                ("Ownership", DemoType.Ownership, control.Ownership),
                ("Pingpong", DemoType.Pingpong, control.Pingpong),
                ("GameRoom", DemoType.ChatRoom, control.GameRoom),
                ("TCProduct", DemoType.TcProduct, control.TCProduct),
            };
            foreach (var demo in demos)
            {
                control.buttonPairs.Add(new DemoButtonPair { Button = Btn(demo.Name, demo.Pick), Type = demo.Type });
            }
            Btn("Connect", control.Connect);
            // Each demo's list holds the prefabs it spawns; the RPG movement list holds both the
            // player and the enemy.
            control.box_prefabs = new List<GameObject> { _box };
            control.rpg_movement_prefabs = new List<GameObject> { _player, _enemy };
            control.ownership_prefabs = new List<GameObject> { _cube };
            control.pingpong_prefabs = new List<GameObject> { _paddle };

            var setting = Obj("SettingControl").AddComponent<SettingControl>();
            Btn("Setting", setting.OnOpen);
            var dialog = Obj("SettingDialog");
            setting.settingDialog = dialog.AddComponent<RectTransform>();
            // The setting fields and buttons are children of the dialog, so deactivating the
            // dialog deactivates them too.
            setting.channelCount = Field("channelCount", dialog);
            setting.mtuSize = Field("mtuSize", dialog);
            setting.pingInterval = Field("pingInterval", dialog);
            setting.disconnectTimeout = Field("disconnectTimeout", dialog);
            Btn("Apply", setting.OnApply, dialog);
            Btn("Close", setting.OnClose, dialog);
            // The dialog is deactivated after its children are built, so it starts hidden. The
            // host's click finds only active objects, so Apply and Close cannot be clicked until
            // OnOpen shows the dialog, while set can still type into the hidden fields.
            dialog.SetActive(false);
        }

        private static void Boxes()
        {
            Demo(0, 1, -10);
            for (int i = 1; i <= 3; i++)
            {
                // For i = 1, 2, 3 this places Box1, Box2 and Box3 at x -2, 0 and 2, with y 0.5.
                // Each box is tagged Box, has a master-owned identity and syncs its transform.
                Sync(Identity(Tagged(Obj("Box" + i, 2 * i - 4, 0.5f), "Box")), Mode.SyncTransform);
            }
            Obj("CubeController").AddComponent<CubeController>();
        }

        private static void Movement()
        {
            Demo(0, 1, -10);
            // The four boxes stand at x -3, -1, 1 and 3, and each one syncs in a different mode.
            Sync(Identity(Tagged(Obj("TransformBox", -3, 0.5f), "Box")), Mode.SyncTransform);
            var body3D = Identity(Tagged(Obj("Rigidbody3DBox", -1, 0.5f), "Box"));
            body3D.AddComponent<Rigidbody>();
            Sync(body3D, Mode.SyncRigidbody3D);
            var body2D = Identity(Tagged(Obj("Rigidbody2DBox", 1, 0.5f), "Box"));
            body2D.AddComponent<Rigidbody2D>();
            Sync(body2D, Mode.SyncRigidbody2D);
            var character = Identity(Tagged(Obj("CharacterBox", 3, 0.5f), "Box"));
            character.AddComponent<CharacterController>();
            // The character box gets a Gravity component beside its CharacterController.
            character.AddComponent<Gravity>();
            Sync(character, Mode.SyncCharacterController);
            Obj("CubeController").AddComponent<CubeController>();
        }

        private static void RpgMovement()
        {
            var offset = new Vector3(0, 15, -10);
            // The camera starts at the offset it follows by, looking down at 50 degrees.
            Demo(offset.x, offset.y, offset.z, 50).AddComponent<CameraFollow>().offset = offset;
            Obj("GameControl").AddComponent<GameControl>().playerPrefab = _player;
            // The enemy manager has a master-owned identity.
            var managerObject = Identity(Obj("EnemyManager"));
            var manager = managerObject.AddComponent<EnemyManager>();
            manager.enemy = _enemy;
            // The manager waits 2 between spawns and holds an EnemyCount of 1.
            manager.spawnTime = 2;
            manager.EnemyCount = 1;
            // The three spawn points are children of the manager but sit at world positions (8, 0,
            // 8), (-8, 0, 8) and (0, 0, -8).
            manager.spawnPoints = new[]
            {
                Obj("SpawnPoint1", 8, 0, 8, managerObject).transform,
                Obj("SpawnPoint2", -8, 0, 8, managerObject).transform,
                Obj("SpawnPoint3", 0, 0, -8, managerObject).transform,
            };
            Floor();
            var damage = Tagged(Obj("DamageImage"), "DamageImage");
            damage.AddComponent<RectTransform>();
            // The damage overlay starts with a clear colour, so nothing shows until its colour is
            // changed.
            damage.AddComponent<Image>().color = Color.clear;
        }

        private static void Ownership()
        {
            // Looking straight down: screen x and y are world x and z.
            Demo(0, 10, 0, 90);
            Floor();
            var ui = Obj("OwnershipUI").AddComponent<OwnershipUI>();
            ui.text = Label("PlayerNumber");
            ui.prefab = _cube;
            var zone = Obj("InstatiateZone", 5, 0.5f, 5);
            // The zone is centred at (5, 0.5, 5) and is 2 by 1 by 2, so it spans x 4 to 6, y 0 to
            // 1 and z 4 to 6, standing on the floor.
            Box(zone, new Vector3(2, 1, 2));
            zone.AddComponent<InstatiateZone>().prefab = _cube;
            Obj("MouseEventController").AddComponent<MouseEventController>();
        }

        private static void Pingpong()
        {
            Demo(0, 0, -10);
            var controllerObject = Identity(Obj("PingpongController"));
            var controller = controllerObject.AddComponent<PingpongController>();
            controllerObject.AddComponent<StateManager>();
            var score = controllerObject.AddComponent<ScoreController>();
            // The paddles spawn at x -6 and x 6, inside the judges at x -9 and x 9.
            controller.firstPlayerSpawnPoint = Obj("FirstSpawn", -6).transform;
            controller.secondPlayerSpawnPoint = Obj("SecondSpawn", 6).transform;
            controller.playerPrefab = _paddle;
            controller.disconnectPanel = Obj("DisconnectPanel");
            Label("DisconnectText", "The other player has left.", controller.disconnectPanel);
            controller.stateText = Label("State");
            score.firstPlayerScore = Label("FirstScore", "0");
            score.secondPlayerScore = Label("SecondScore", "0");
            score.endGamePanel = Obj("EndGamePanel");
            score.resultLabel = Label("Result", "", score.endGamePanel);
            score.regameBtn = Btn("Regame", null, score.endGamePanel);
            // The regame caption is a label child of the Regame button and shows
            // ScoreController.REGAME.
            Label("RegameText", ScoreController.REGAME, score.regameBtn.gameObject);
            score.exitBtn = Btn("Exit", null, score.endGamePanel);
            // Both panels are hidden only after their children are built, so the children start
            // hidden with them.
            controller.disconnectPanel.SetActive(false);
            score.endGamePanel.SetActive(false);

            var ball = Identity(Obj("Ball"));
            ball.AddComponent<Rigidbody>();
            ball.AddComponent<SphereCollider>();
            ball.AddComponent<BallController>();
            Sync(ball, Mode.SyncRigidbody3D);
            // The ball flies at 45 degrees and nothing bounces it, so the judges are tall.
            Box(Obj("JudgeLeft", -9), new Vector3(1, 200, 10), true).gameObject.AddComponent<JudgeCollider>().winPlayer = PlayerNum.Second;
            Box(Obj("JudgeRight", 9), new Vector3(1, 200, 10), true).gameObject.AddComponent<JudgeCollider>().winPlayer = PlayerNum.First;
        }

        private static void GameLobby()
        {
            Demo(0, 0, -10);
            var lobby = Identity(Obj("Lobby")).AddComponent<Lobby>();
            lobby.ReadyRadioBox = Obj("Ready").AddComponent<Toggle>();
            // The listener ignores the new value and just calls Ready. The host's click flips isOn
            // before it invokes the listeners.
            lobby.ReadyRadioBox.onValueChanged.AddListener(on => lobby.Ready());
            lobby.StartButton = Btn("Start", lobby.StartGame);
            lobby.ServerTime = Label("ServerTime");
            // There are four player slots: labels Player1 to Player4 and images Ready1 to Ready4,
            // in index order.
            lobby.PlayerText = Enumerable.Range(1, 4).Select(i => Label("Player" + i)).ToArray();
            lobby.ReadyImage = Enumerable.Range(1, 4).Select(i => Obj("Ready" + i).AddComponent<Image>()).ToArray();
        }

        private static void GameRoomScene()
        {
            var camera = Demo(0, 10, -10, 45);
            var room = Identity(Obj("GameRoom")).AddComponent<GameRoom>();
            // The same chat InputField is handed to the PlayerController below, so both read one
            // field.
            room._inputString = Field("Chat");
            room._textBox = Label("ChatBox");
            room.Scores = Enumerable.Range(1, 4).Select(i => Label("Score" + i)).ToArray();

            var ball = Obj("PlayerBall");
            ball.AddComponent<Rigidbody>();
            ball.AddComponent<SphereCollider>();
            var player = ball.AddComponent<PlayerController>();
            player.speed = 10;
            player._inputString = room._inputString;
            // Four pick-ups named PickUp1 to PickUp4 go to these points, each a 0.5 trigger cube
            // tagged PickUp that carries a Rotator.
            var places = new[] { new Vector3(2, 0, 0), new Vector3(0, 0, 6), new Vector3(-6, 0, 0), new Vector3(0, 0, -6) };
            for (int i = 0; i < places.Length; i++)
            {
                var pickup = Tagged(Obj("PickUp" + (i + 1), places[i].x, places[i].y, places[i].z), "PickUp");
                Box(pickup, new Vector3(0.5f, 0.5f, 0.5f), true);
                pickup.AddComponent<Rotator>();
            }
            // The camera controller is added last because it needs the ball created above.
            camera.AddComponent<CameraController>().player = ball;
        }
    }
}
