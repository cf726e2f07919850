// Stands in for the standalone raccoon scene files: RaccoonEnvironment with the player rig, and the environment scene it loads.
namespace RaccoonHeist.Host
{
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Reflection;
    using RaccoonHeist.Security;
    using UnityEngine;
    using UnityEngine.Events;

    /// <summary>
    /// The raccoon starts at the origin facing north (+Z), with the follow camera behind it, so W walks
    /// north across open floor, D east to the ledge, W+D north-east onto the conveyor, A west through the
    /// swing door and S south under the security camera, which looks south.
    /// </summary>
    public static class PlaygroundScene
    {
        public const string PlaygroundPath = "Assets/Scenes/Playground.unity";
        public const string EnvironmentPath = "Assets/Scenes/PlaygroundEnvironment.unity";

        public static readonly Vector3 Spawn = Vector3.zero;

        // The level's floor and outer walls, its ledge and conveyor moved next to the spawn, and a short wall with a doorway.
        static readonly Level.BoxSpec[] Boxes = new[] { "Floor", "Wall N", "Wall S", "Wall E", "Wall W" }.Select(name => Level.Boxes[Level.IndexOf(name)]).Concat(new[]
        {
            Level.Boxes[Level.IndexOf("Ledge")] with { Center = new(3.5f, 0.5f, -0.4f) },
            Level.Boxes[Level.IndexOf(Level.Conveyor)] with { Center = new(3.5f, 0.04f, 6f) },
            new Level.BoxSpec("Door Wall S", new(-2f, 1.25f, -2f), new(0.1f, 1.25f, 1.5f)),
            new Level.BoxSpec("Door Wall N", new(-2f, 1.25f, 2f), new(0.1f, 1.25f, 1.5f)),
            new Level.BoxSpec("Door Header", new(-2f, 2.275f, 0f), new(0.1f, 0.225f, 0.5f)),
        }).ToArray();

        static readonly Level.DoorSpec Door = new("Swing Door", new(-2f, 0f, -0.5f), -90f, false, new[] { "Door Wall S", "Door Wall N", "Door Header" });
        static readonly Level.CameraSpec SecurityCamera = Level.Cameras.First(c => c.Name == "Security Camera") with { Mount = new(0f, 2.8f, -2.5f), Heading = 180f };

        /// <summary>
        /// Registers the playground first (build index 0) and, unless left out of the build, the environment
        /// it loads additively.
        /// </summary>
        public static void Register(bool environment = true)
        {
            EngineHost.RegisterScene(PlaygroundPath, BuildPlayground);
            if (environment)
            {
                EngineHost.RegisterScene(EnvironmentPath, BuildEnvironment);
            }
        }

        static void BuildPlayground()
        {
            var environment = new GameObject("Raccoon Environment").AddComponent<RaccoonEnvironment>();
            var rig = Object.Instantiate(Prefabs.RaccoonRig());
            rig.transform.position = Spawn;
            GameScene.Set(environment, "environmentScene", EnvironmentPath);
            GameScene.Set(environment, "playerRig", rig);
            new GameObject("Playground Log").AddComponent<PlaygroundLog>().Rig = rig;
        }

        /// <summary>The environment: colliders, the swing door, the sweeping camera, and a camera and listener of its own that the playground switches off.</summary>
        static void BuildEnvironment()
        {
            var geometry = new GameObject("Level").transform;
            var colliders = new Dictionary<string, Collider>();
            foreach (var box in Boxes)
            {
                var go = new GameObject(box.Name);
                go.transform.SetParent(geometry, false);
                go.transform.position = box.Center;
                var collider = go.AddComponent<BoxCollider>();
                collider.size = box.Extents * 2f;
                colliders.Add(box.Name, collider);
            }

            // The belt's tread: a solid that carries what stands on it.
            var belt = colliders[Level.Conveyor].gameObject.AddComponent<RaccoonSurfaceMotion>();
            GameScene.Set(belt, "localVelocity", Level.ConveyorVelocity);

            var door = GameScene.Door(Door, geometry, colliders);
            Get<UnityEvent>(door, "onOpened").AddListener(() => PlaygroundLog.Write("PLAYGROUND_DOOR opened"));
            Get<UnityEvent>(door, "onClosed").AddListener(() => PlaygroundLog.Write("PLAYGROUND_DOOR closed"));

            // The camera's vision mesh comes with the sensor (it is required); the target is the rig's.
            GameScene.SecurityCamera(SecurityCamera, geometry);

            var view = new GameObject("Environment Camera");
            view.transform.position = new Vector3(0f, 8f, -12f);
            view.transform.rotation = Quaternion.LookRotation(-view.transform.position);
            view.AddComponent<Camera>();
            view.AddComponent<AudioListener>();
        }

        static T Get<T>(object target, string field) =>
            (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target);
    }

    /// <summary>
    /// The playground's watcher, standing in for a person looking at the screen: logs when the rig starts
    /// (and what the environment's own camera and listener are doing), each jump and landing, being caught,
    /// and once a second where the raccoon is and how fast it goes, the door's angle and the camera's sweep.
    /// </summary>
    public sealed class PlaygroundLog : MonoBehaviour
    {
        public GameObject Rig;
        RaccoonMotor motor;
        RaccoonInput input;
        SwingDoor door;
        SecurityCameraSensor sensor;
        bool started;
        float nextStatus;

        internal static void Write(string line) => Debug.Log(string.Format(CultureInfo.InvariantCulture, "{0} t={1:0.00}", line, Time.time));

        static string Format(Vector3 v) => string.Format(CultureInfo.InvariantCulture, "({0:0.00},{1:0.00},{2:0.00})", v.x, v.y, v.z);

        void LateUpdate()
        {
            if (Rig == null || !Rig.activeInHierarchy)
            {
                return;
            }

            if (!started)
            {
                started = true;
                motor = Rig.GetComponent<RaccoonMotor>();
                input = Rig.GetComponent<RaccoonInput>();
                door = FindFirstObjectByType<SwingDoor>();
                sensor = FindFirstObjectByType<SecurityCameraSensor>();
                var scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
                var roots = scene.GetRootGameObjects();
                var cameras = roots.SelectMany(r => r.GetComponentsInChildren<Camera>(true)).ToArray();
                var listeners = roots.SelectMany(r => r.GetComponentsInChildren<AudioListener>(true)).ToArray();
                Write($"PLAYGROUND_START active_scene={scene.path} environment_cameras_enabled={cameras.Count(c => c.enabled)}/{cameras.Length} environment_listeners_enabled={listeners.Count(l => l.enabled)}/{listeners.Length} rig={Rig.name} at={Format(Rig.transform.position)}");
                Rig.GetComponent<SecurityCameraTarget>().Caught += by => Write($"PLAYGROUND_CAUGHT by={by.name} exposure={by.Exposure:0.00}");
                nextStatus = Time.time;
            }

            if (motor.JumpedThisFrame)
            {
                Write($"PLAYGROUND_JUMP assisted={motor.IsAssistedJump} from={Format(Rig.transform.position)} speed={motor.Speed:0.00}");
            }

            if (motor.LandedThisFrame)
            {
                var on = Physics.Raycast(Rig.transform.position + Vector3.up * 0.1f, Vector3.down, out var hit, 0.3f) ? hit.collider.name : "?";
                Write($"PLAYGROUND_LAND on={on} at={Format(Rig.transform.position)} fall_speed={motor.LandingSpeed + 0f:0.00}");
            }

            if (Time.time >= nextStatus)
            {
                nextStatus += 1f;
                var gait = !motor.IsGrounded ? "air" : motor.IsSneaking ? "sneak" : input.SprintHeld ? "sprint" : motor.HasMoveInput ? "walk" : "stand";
                Write($"PLAYGROUND_STATUS pos={Format(Rig.transform.position)} yaw={Rig.transform.eulerAngles.y:0} speed={motor.Speed:0.00} gait={gait} surface={Format(motor.SurfaceVelocity)} door={(door != null ? door.Angle : 0f) + 0f:0} camera_sweep={(sensor != null ? sensor.SweepAngle : 0f) + 0f:0} exposure={(sensor != null ? sensor.Exposure : 0f):0.00}");
            }
        }
    }
}
