// Stands in for the game's scene files: the heist scene (session, streaming, views, level colliders, doors, camera, loot, vehicle station, menu camera) and its streamed vault area.
namespace RaccoonHeist.Host
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using Quantum;
    using RaccoonHeist.Security;
    using UnityEngine;
    using UnityEngine.SceneManagement;

    public static class GameScene
    {
        public const string HeistPath = "Assets/Scenes/Heist.unity";
        public const string VaultPath = "Assets/Scenes/Areas/Vault.unity";
        public const string ContentCatalogPath = "Content/ContentCatalog";

        /// <summary>Registers the heist scene first (build index 0) and its vault area; both show one baked level.</summary>
        public static void Register()
        {
            // Both scene builders use this one Level, so the vault and the heist scene share the
            // same baked content, prototypes and views.
            var level = new Level();
            // The engine-side content catalog ships as a resource beside the scenes.
            EngineHost.RegisterResource(ContentCatalogPath, level.Content);
            EngineHost.RegisterScene(HeistPath, () => BuildHeist(level));
            EngineHost.RegisterScene(VaultPath, () => BuildVault(level));
        }

        /// <summary>Loads the registered heist scene now, without the smoke flow, and returns its session (for tests).</summary>
        public static HeistSession Load(LoadSceneMode mode = LoadSceneMode.Single) =>
            EngineHost.LoadScene(HeistPath, mode).GetRootGameObjects().Select(root => root.GetComponent<HeistSession>()).First(session => session != null);

        static void BuildHeist(Level level)
        {
            var geometry = new GameObject("Level").transform;
            // Main-part boxes get no renderer because the material is null. The returned name
            // lookup is what Door uses to resolve frame colliders, so it has to exist before the
            // doors are built.
            var colliders = Colliders(Part.Main, geometry, null);

            // The session sits above the view updater, so every view finds it as its view context.
            var root = new GameObject("Heist Session");
            var session = root.AddComponent<HeistSession>();
            session.World = level.World;
            session.ServerSettings = ScriptableObject.CreateInstance<PhotonServerSettings>();
            // Photon only matches clients with the same AppVersion, so builds with different
            // application versions don't meet.
            session.ServerSettings.AppSettings.AppVersion = Application.version;
            // A fixed region puts every client on the same Photon region instead of picking one by
            // ping.
            session.ServerSettings.AppSettings.FixedRegion = "us";
            session.SessionConfig = ScriptableObject.CreateInstance<QuantumDeterministicSessionConfigAsset>();
            session.Map = new GameObject("Map").AddComponent<QuantumMapData>();
            session.Map.Asset = level.Map;
            var views = new GameObject("Entity Views");
            views.transform.SetParent(root.transform, false);
            session.ViewUpdater = views.AddComponent<QuantumEntityViewUpdater>();

            var menu = new GameObject("Menu Camera");
            menu.transform.position = new Vector3(0f, 14f, -26f);
            // LookRotation of the negated position aims the camera at the world origin. From (0,
            // 14, -26) that is about 28 degrees below horizontal.
            menu.transform.rotation = Quaternion.LookRotation(-menu.transform.position);
            session.MenuCamera = menu.AddComponent<Camera>();
            session.MenuListener = menu.AddComponent<AudioListener>();

            // ToArray runs the Select now; without it, each enumeration would build new doors. A
            // door's Frame names must be boxes of the same part, or the dictionary lookup in Door
            // throws KeyNotFoundException.
            session.Doors = Level.Doors.Where(d => d.Part == Part.Main).Select(d => Door(d, geometry, colliders)).ToArray();
            session.Cameras = Level.Cameras.Where(c => c.Part == Part.Main).Select(c => SecurityCamera(c, geometry)).ToArray();

            session.Streaming = root.AddComponent<HeistSceneStreaming>();
            session.Streaming.Session = session;
            session.Streaming.UnlitFadeShader = new Shader("RaccoonHeist/Area Unlit Fade", "_MainTex", "_Color", "_UseVertexColor", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cull", "_AreaVisibility");
            session.Streaming.Areas = new[]
            {
                new HeistSceneStreaming.Area
                {
                    // The counts use the same vault-part filter as BuildVault, so they match the
                    // arrays that the loaded area holds.
                    ScenePath = VaultPath, Bounds = Level.VaultBounds, LoadDistance = Level.VaultLoadDistance, UnloadDistance = Level.VaultUnloadDistance,
                    DoorCount = Level.Doors.Count(d => d.Part == Part.Vault), CameraCount = Level.Cameras.Count(c => c.Part == Part.Vault),
                },
            };
            root.AddComponent<HeistSmokeTest>().Session = session;
            var interaction = root.AddComponent<HeistInteractionView>();
            interaction.Session = session;
            interaction.OutlineMaterial = new Material(new Shader("RaccoonHeist/Outline", "_OutlineColor", "_OutlineWidth")) { name = "Outline" };

            // Loot specs and baked views are paired by index, so level.LootViews needs at least
            // Level.Loot.Length entries in the same order.
            for (var i = 0; i < Level.Loot.Length; i++)
            {
                Stealable(Level.Loot[i], level.LootViews[i], geometry);
            }

            var rug = new GameObject("Rug");
            rug.transform.SetParent(geometry, false);
            rug.transform.position = Level.RugCenter;
            rug.AddComponent<BoxCollider>().size = Level.RugExtents * 2f;
            rug.AddComponent<MeshFilter>().sharedMesh = level.RugMesh;
            rug.AddComponent<MeshRenderer>().sharedMaterial = Placeholder();

            var car = new GameObject("Car Spawn").AddComponent<HeistVehicleSpawn>();
            car.transform.position = Level.CarPosition;
            car.Prototype = level.CarPrototype;
            car.Config = level.Car;
            Station(level, session);
        }

        static void BuildVault(Level level)
        {
            var root = new GameObject("Vault");
            var colliders = Colliders(Part.Vault, root.transform, Placeholder());
            var area = root.AddComponent<HeistArea>();
            area.Doors = Level.Doors.Where(d => d.Part == Part.Vault).Select(d => Door(d, root.transform, colliders)).ToArray();
            area.Cameras = Level.Cameras.Where(c => c.Part == Part.Vault).Select(c => SecurityCamera(c, root.transform)).ToArray();
            // The area's views take the world's slots after the heist scene's own.
            area.DoorOffset = Level.Doors.Count(d => d.Part == Part.Main);
            // The same rule applies to cameras. With two main-part cameras, for example, the
            // vault's first camera takes world slot 2.
            area.CameraOffset = Level.Cameras.Count(c => c.Part == Part.Main);
        }

        /// <summary>One engine BoxCollider per static box of the map in this part; drawn (for the area's fade-in) when a material is given.</summary>
        static Dictionary<string, Collider> Colliders(Part part, Transform parent, Material material)
        {
            var colliders = new Dictionary<string, Collider>();
            foreach (var box in Level.Boxes.Where(b => b.Part == part))
            {
                var go = new GameObject(box.Name);
                go.transform.SetParent(parent, false);
                // Boxes can only pitch about the x axis; yaw and roll are always zero.
                go.transform.SetPositionAndRotation(box.Center, Quaternion.Euler(box.Pitch, 0f, 0f));
                var collider = go.AddComponent<BoxCollider>();
                // Extents are half-sizes, so extents of (1, 0.5, 2) give a collider size of (2, 1,
                // 4).
                collider.size = box.Extents * 2f;
                // Box names are the lookup keys, so two boxes of one part with the same name make
                // Add throw ArgumentException.
                colliders.Add(box.Name, collider);
                if (material != null)
                {
                    go.AddComponent<MeshRenderer>().sharedMaterial = material;
                }
            }

            return colliders;
        }

        internal static SwingDoor Door(Level.DoorSpec spec, Transform parent, Dictionary<string, Collider> colliders)
        {
            var go = new GameObject(spec.Name);
            go.transform.SetParent(parent, false);
            go.transform.SetPositionAndRotation(spec.Hinge, Quaternion.Euler(0f, spec.Yaw, 0f));
            var door = go.AddComponent<SwingDoor>();
            // No BoxCollider is added here. This line relies on one already being on the object
            // after AddComponent<SwingDoor>; otherwise leaf is null.
            var leaf = go.GetComponent<BoxCollider>();
            leaf.center = Level.LeafCenter;
            leaf.size = Level.LeafExtents * 2f;
            // Field names must match SwingDoor's fields exactly; a misspelt one throws
            // MissingFieldException while the scene is built.
            Set(door, "locked", spec.Locked);
            // This must come after SetPositionAndRotation. Read earlier, the closed pose would be
            // the identity rotation instead of the spec's yaw.
            Set(door, "closedLocalRotation", go.transform.localRotation);
            Set(door, "hingeFrame", spec.Frame.Select(name => colliders[name]).ToArray());
            Set(door, "openingAngle", Level.OpeningAngle);
            Set(door, "openingSpeed", Level.OpeningSpeed);
            Set(door, "closingSpeed", Level.ClosingSpeed);
            Set(door, "responseTime", Level.Response);
            Set(door, "holdOpenTime", Level.HoldTime);
            Set(door, "pushReach", Level.PushReach);
            Set(door, "audioSource", go.AddComponent<AudioSource>());
            // 4410 samples at 44100 Hz on one channel make a 0.1-second clip.
            Set(door, "unlatchSound", AudioClip.Create("Door Unlatch", 4410, 1, 44100, false));
            Set(door, "latchSound", AudioClip.Create("Door Latch", 4410, 1, 44100, false));
            return door;
        }

        /// <summary>The lens sits on the mount, so the sensor's origin is the simulation camera's origin.</summary>
        internal static SecurityCameraSensor SecurityCamera(Level.CameraSpec spec, Transform parent)
        {
            var go = new GameObject(spec.Name);
            go.transform.SetParent(parent, false);
            go.transform.SetPositionAndRotation(spec.Mount, Quaternion.Euler(0f, spec.Heading, 0f));
            var sensor = go.AddComponent<SecurityCameraSensor>();
            var head = new GameObject("Head").transform;
            head.SetParent(go.transform, false);
            var lens = new GameObject("Lens").transform;
            lens.SetParent(head, false);
            Set(sensor, "head", head);
            Set(sensor, "lens", lens);
            // A zero aim yaw points the head along the mount's heading.
            Set(sensor, "aimYaw", 0f);
            Set(sensor, "downwardTilt", spec.Tilt);
            Set(sensor, "sweep", spec.Sweep);
            Set(sensor, "sweepSpeed", Level.SweepSpeed);
            Set(sensor, "sweepEndPause", Level.SweepPause);
            Set(sensor, "horizontalFov", spec.HorizontalFov);
            Set(sensor, "verticalFov", spec.VerticalFov);
            Set(sensor, "range", spec.Range);
            Set(sensor, "visionDistance", 0f);
            Set(sensor, "visionMaterial", new Material(new Shader("RaccoonHeist/Security Vision", 3000, "_VisionColor", "_VisionShape", "_VisionLimits", "_CoverShape", "_WorldToVision", "_WorldToCover", "_Cover")) { name = "Security Vision" });
            return sensor;
        }

        /// <summary>The authored item the bake turned into a loot definition; its own collider is switched off once the view draws it.</summary>
        static void Stealable(Level.LootSpec spec, EntityView view, Transform parent)
        {
            var go = new GameObject(spec.Name);
            go.transform.SetParent(parent, false);
            go.transform.position = spec.Position;
            var item = go.AddComponent<HeistStealable>();
            // As with doors, this relies on HeistStealable's object already having a BoxCollider.
            go.GetComponent<BoxCollider>().size = spec.Extents * 2f;
            item.DisplayName = spec.Name;
            item.CarryMode = spec.Mode;
            item.WeightKg = spec.Weight;
            item.InteractionRange = Level.LootRange;
            item.BakedView = view;
        }

        static void Station(Level level, HeistSession session)
        {
            var go = new GameObject("Vehicle Station");
            go.transform.position = Level.StationPosition;
            var station = go.AddComponent<HeistVehicleStation>();
            station.Session = session;
            station.Range = Level.StationRange;
            // Index 0 picks the first choice, the car. That matches the Car Spawn built from the
            // same prototype and config.
            station.BakedIndex = 0;
            station.Choices = new[]
            {
                new HeistVehicleStation.Choice { Name = "Car", Prototype = level.CarPrototype, Config = level.Car },
                new HeistVehicleStation.Choice { Name = "Night Bus", Prototype = level.BusPrototype, Config = level.Bus },
            };
            station.SpawnPoint = new GameObject("Spawn Bay").transform;
            station.SpawnPoint.SetParent(go.transform, false);
            // The spawn bay's position and yaw are relative to the station, not to the world.
            station.SpawnPoint.SetPositionAndRotation(Level.StationSpawn, Quaternion.Euler(0f, Level.StationSpawnYaw, 0f));
            var display = new GameObject("Display");
            display.transform.SetParent(go.transform, false);
            display.transform.localPosition = new Vector3(0f, 2f, 0f);
            station.Display = display.AddComponent<TextMesh>();
        }

        static Material Placeholder()
        {
            var shader = Shader.Find("RaccoonHeist/Placeholder") ?? new Shader("RaccoonHeist/Placeholder", "_BaseColor", "_PlayerTint", "_CleanSkin", "_OcclusionProtected");
            // Each call returns a new Material, so the rug and the vault boxes never share one.
            return new Material(shader) { name = "Placeholder" };
        }

        /// <summary>Sets a serialized field, public or private, as the scene file would.</summary>
        public static void Set(object target, string field, object value)
        {
            // GetField searches only the runtime type, and it doesn't return private fields
            // declared on base classes. A renamed field throws rather than being skipped.
            var info = target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                ?? throw new MissingFieldException(target.GetType().Name, field);
            // SetValue throws ArgumentException when the value's type can't be assigned to the
            // field.
            info.SetValue(target, value);
        }
    }
}
