// Stands in for the game's prefab files: the raccoon, loot and vehicle views and the standalone player rig, with blank placeholder art.
namespace RaccoonHeist.Host
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using Quantum;
    using RaccoonHeist.Security;
    using Unity.Cinemachine;
    using UnityEngine;
    using UnityEngine.InputSystem;

    public static class Prefabs
    {
        /// <summary>The game's input actions file, shipped next to the program.</summary>
        public const string ControlsFile = "RaccoonControls.inputactions";

        /// <summary>The raccoon view of the game scene, one instance per raccoon entity.</summary>
        public static GameObject Raccoon(RaccoonGroundGeometry ground = null) => EngineHost.BuildAsset(() => BuildRaccoon(false, ground));

        /// <summary>The standalone player rig of the playground scene: the same raccoon with its own motor and no simulation.</summary>
        public static GameObject RaccoonRig() => EngineHost.BuildAsset(() => BuildRaccoon(true));

        /// <summary>The loot view; size is the item's full size (twice the level's extents).</summary>
        public static GameObject Loot(HeistCarryMode mode, Vector3 size) => EngineHost.BuildAsset(() =>
        {
            var root = new GameObject("Loot " + mode);
            root.AddComponent<QuantumEntityView>();
            var view = root.AddComponent<QuantumLootView>();
            view.CarryMode = mode;
            if (mode == HeistCarryMode.Mouth)
            {
                // Bitten at its near end, so the item sticks out ahead of the snout.
                view.MouthGripPoint = new Vector3(0f, 0f, -size.z * 0.4f);
                view.MouthGripThickness = Mathf.Min(size.x, size.y);
            }
            else if (mode != HeistCarryMode.Overhead)
            {
                // Held against the chest: the item's back face sits on the carry socket.
                view.CarryOffset = new Vector3(0f, 0f, size.z * 0.5f);
            }

            // The cosmetic collider gives paws and camera probes something to touch while it lies loose.
            root.AddComponent<BoxCollider>().size = size;
            Box(root.transform, "Mesh", Vector3.zero, size, Placeholder());
            return root;
        });

        /// <summary>The vehicle view for one vehicle config: body, wheels, doors and windows, lights, chase camera and the seated driver.</summary>
        public static GameObject Vehicle(HeistVehicleConfig config) => EngineHost.BuildAsset(() =>
        {
            var material = Placeholder();
            var root = new GameObject(string.IsNullOrEmpty(config.Name) ? "Vehicle" : config.Name);
            root.AddComponent<QuantumEntityView>();
            var view = root.AddComponent<QuantumVehicleView>();
            var boarding = root.AddComponent<VehicleBoardingView>();
            view.Boarding = boarding;
            if (config.WalkableInterior)
            {
                // The view's defaults name the car; a walk-in vehicle goes by its config's name.
                view.DisplayName = (config.Name ?? "BUS").ToUpperInvariant();
                view.VehicleType = "BUS";
            }

            var body = Child(root.transform, "Body", Vector3.zero);
            view.Body = body;
            var extents = config.BodyExtents.ToUnityVector3();
            var center = config.BodyCenter.ToUnityVector3();
            Box(body, "Shell", center, extents * 2f, material);
            // The cabin boxes are the floor and walls the riders' paws find.
            for (var i = 0; i < config.CabinCollision.Length; i++)
            {
                if (i == config.EntranceRampIndex)
                {
                    continue;
                }

                var box = config.CabinCollision[i];
                var cabin = Child(body, "Cabin " + i, box.Center.ToUnityVector3());
                cabin.localRotation = Quaternion.Euler(box.Euler.ToUnityVector3());
                cabin.gameObject.AddComponent<BoxCollider>().size = box.Extents.ToUnityVector3() * 2f;
            }

            view.Wheels = new Transform[config.Wheels.Length];
            for (var i = 0; i < view.Wheels.Length; i++)
            {
                var radius = config.WheelRadius(i).AsFloat;
                view.Wheels[i] = Child(root.transform, "Wheel " + i, config.Wheels[i].ToUnityVector3());
                Box(view.Wheels[i], "Tyre", Vector3.zero, new Vector3(0.24f, radius * 2f, radius * 2f), material);
            }

            // Smoke and skid marks come off the rear wheels (index 2 on).
            var rear = Math.Max(0, view.Wheels.Length - 2);
            view.TireTrails = new TrailRenderer[rear];
            view.TireSmoke = new ParticleSystem[rear];
            for (var i = 0; i < rear; i++)
            {
                var trail = Child(root.transform, "Tire Trail " + i, Vector3.zero).gameObject;
                view.TireTrails[i] = trail.AddComponent<TrailRenderer>();
                view.TireTrails[i].emitting = false;
                view.TireSmoke[i] = trail.AddComponent<ParticleSystem>();
            }

            var front = center.z + extents.z;
            var back = center.z - extents.z;
            view.Headlights = new[] { Lamp(root.transform, "Headlight L", new Vector3(-extents.x * 0.7f, center.y, front)), Lamp(root.transform, "Headlight R", new Vector3(extents.x * 0.7f, center.y, front)) };
            view.BrakeLights = new[] { Lamp(root.transform, "Brake Light L", new Vector3(-extents.x * 0.7f, center.y, back)), Lamp(root.transform, "Brake Light R", new Vector3(extents.x * 0.7f, center.y, back)) };
            foreach (var light in view.Headlights)
            {
                light.type = LightType.Spot;
                light.enabled = false;
            }

            var chase = Child(root.transform, "Chase Camera", new Vector3(0f, 2.5f, back - 6f)).gameObject;
            view.ChaseCamera = chase.AddComponent<Camera>();
            view.Listener = chase.AddComponent<AudioListener>();
            view.ChaseCamera.enabled = view.Listener.enabled = false;
            view.Engine = root.AddComponent<AudioSource>();
            view.Tires = root.AddComponent<AudioSource>();
            view.Engine.loop = view.Tires.loop = true;

            // Doors: two side doors hinged at their front edge, or the single entrance of a walk-in vehicle.
            var seat = config.BoardingPoint(config.Seat).ToUnityVector3();
            var doors = new List<Transform>();
            var windows = new List<Transform>();
            if (config.WalkableInterior)
            {
                var door = Child(body, "Entrance Door", config.Entrance.ToUnityVector3());
                Box(door, "Panel", new Vector3(0f, 0.5f, -0.4f), new Vector3(0.05f, 1.8f, 0.8f), material);
                doors.Add(door);
            }
            else
            {
                foreach (var side in new[] { -1f, 1f })
                {
                    var door = Child(body, side < 0f ? "Door L" : "Door R", new Vector3(side * extents.x, center.y - extents.y * 0.3f, seat.z + 0.55f));
                    Box(door, "Panel", new Vector3(0f, 0f, -0.55f), new Vector3(0.06f, extents.y, 1.1f), material);
                    if (config.HasWindows)
                    {
                        // The window's rest place is its frame; the view lowers it from there.
                        var frame = Child(door, "Window Frame", new Vector3(0f, extents.y * 0.75f, -0.55f));
                        var window = Child(frame, "Window", Vector3.zero);
                        Box(window, "Glass", Vector3.zero, new Vector3(0.02f, extents.y * 0.5f, 0.9f), material);
                        windows.Add(window);
                    }

                    doors.Add(door);
                }
            }

            boarding.DoorPivots = doors.ToArray();
            view.DoorWindows = windows.ToArray();
            if (config.WalkableInterior && config.EntranceRampIndex >= 0)
            {
                boarding.EntranceRamp = Child(body, "Entrance Ramp", Vector3.zero);
                Box(boarding.EntranceRamp, "Plate", Vector3.zero, Vector3.one, material);
                boarding.EntranceRampSurface = Child(body, "Entrance Ramp Surface", Vector3.zero).gameObject.AddComponent<BoxCollider>();
            }

            // Within the driver's arm reach (0.3 m from the shoulder) at full lock, so both paws stay on the grips.
            var wheel = Child(body, "Steering Wheel", seat + new Vector3(0f, 0.35f, 0.32f));
            view.SteeringWheel = wheel;
            view.SteeringAxis = Vector3.forward;
            var leftGrip = Child(wheel, "Grip L", new Vector3(-0.13f, 0f, 0f));
            var rightGrip = Child(wheel, "Grip R", new Vector3(0.13f, 0f, 0f));

            // The seated driver is the raccoon skeleton again, so a boarding rider's bones map onto it one for one.
            // Its root is scaled 2 like the outside raccoon the boarding path grows it to; the armature halves it back.
            var driverRoot = Child(body, "Driver", seat);
            driverRoot.localScale = Vector3.one * 2f;
            var armature = Child(driverRoot, "Armature", Vector3.zero);
            armature.localScale = Vector3.one * 0.5f;
            var driver = new Skeleton(armature, material);
            driverRoot.gameObject.AddComponent<Animator>().enabled = false;
            var driverRig = driverRoot.gameObject.AddComponent<RaccoonDriverRig>();
            Set(driverRig, "spine", driver.Chest);
            Set(driverRig, "head", driver.Head);
            Set(driverRig, "jaw", driver.Jaw);
            Set(driverRig, "leftEar", driver.LeftEar);
            Set(driverRig, "rightEar", driver.RightEar);
            Set(driverRig, "tail", driver.Tail[0]);
            Set(driverRig, "leftArm", driver.Arm(0));
            Set(driverRig, "rightArm", driver.Arm(1));
            Set(driverRig, "leftPaw", driver.Legs[0].paw);
            Set(driverRig, "rightPaw", driver.Legs[1].paw);
            Set(driverRig, "leftGrip", leftGrip);
            Set(driverRig, "rightGrip", rightGrip);
            view.DriverRig = driverRig;
            view.DriverSilhouette = driverRoot.gameObject;
            boarding.DriverRoot = driverRoot;
            boarding.DriverMesh = driver.Skin;
            boarding.IdleClip = Clip("Driver Idle", 2f, true);
            boarding.WalkClip = Clip("Driver Walk", 0.8f, true);
            boarding.Spine = driver.Chest;
            boarding.Head = driver.Head;
            boarding.Tail = driver.Tail[0];
            boarding.Limbs = new VehicleBoardingView.Limb[4];
            for (var i = 0; i < 4; i++)
            {
                boarding.Limbs[i] = new VehicleBoardingView.Limb { Joints = new[] { driver.Legs[i].upper, driver.Legs[i].middle, driver.Legs[i].lower }, Paw = driver.Legs[i].paw };
            }

            return root;
        });

        // One builder for both raccoons; standalone leaves out the simulation's view and the carry rig, which reads carried loot from it.
        static GameObject BuildRaccoon(bool standalone, RaccoonGroundGeometry ground = null)
        {
            var material = Placeholder();
            var root = new GameObject(standalone ? "Raccoon Rig" : "Raccoon");

            // The capsule first: the motor and the security target both require a collider on the root.
            var capsule = root.AddComponent<CharacterController>();
            capsule.height = 0.62f;
            capsule.radius = 0.2f;
            capsule.center = new Vector3(0f, 0.31f, 0f);
            capsule.stepOffset = 0.19f;
            capsule.skinWidth = 0.02f;
            capsule.minMoveDistance = 0f;

            var visual = Child(root.transform, "Visual", Vector3.zero);
            var skeleton = new Skeleton(visual, material);
            var animator = visual.gameObject.AddComponent<Animator>();
            animator.runtimeAnimatorController = Controller("Raccoon Locomotion");

            // The follow camera: output camera and brain, a pivot the views orbit, and the three virtual cameras.
            var cameraObject = Child(root.transform, "Follow Camera", new Vector3(0f, 1.2f, -2.8f)).gameObject;
            var camera = cameraObject.AddComponent<Camera>();
            var brain = cameraObject.AddComponent<CinemachineBrain>();
            var followCamera = cameraObject.AddComponent<RaccoonCamera>();
            var listener = cameraObject.AddComponent<AudioListener>();
            var pivot = Child(root.transform, "Camera Pivot", new Vector3(0f, 0.58f, 0f));
            var thirdPerson = Child(root.transform, "Third Person Camera", Vector3.zero).gameObject.AddComponent<CinemachineCamera>();
            thirdPerson.gameObject.AddComponent<CinemachineThirdPersonFollow>();
            var topDown = Child(root.transform, "Top Down Camera", Vector3.zero).gameObject.AddComponent<CinemachineCamera>();
            topDown.gameObject.AddComponent<CinemachineFollow>();
            var isometric = Child(root.transform, "Isometric Camera", Vector3.zero).gameObject.AddComponent<CinemachineCamera>();
            isometric.gameObject.AddComponent<CinemachineFollow>();

            var motor = root.AddComponent<RaccoonMotor>();
            var traversal = root.AddComponent<RaccoonTraversal>();
            var input = root.AddComponent<RaccoonInput>();
            var jumpAssist = root.AddComponent<RaccoonJumpAssist>();
            var target = root.AddComponent<SecurityCameraTarget>();
            var cadence = root.AddComponent<RaccoonPoseCadence>();
            var rig = root.AddComponent<RaccoonHeist.RaccoonRig>();
            var stop = root.AddComponent<RaccoonStopTransition>();
            var animation = root.AddComponent<RaccoonAnimation>();

            Set(input, "actions", Controls());
            Set(motor, "input", input);
            Set(motor, "followCamera", followCamera);
            Set(motor, "capsule", capsule);
            Set(motor, "traversal", traversal);
            Set(motor, "jumpAssist", jumpAssist);
            Set(traversal, "capsule", capsule);
            Set(jumpAssist, "capsule", capsule);
            Set(target, "body", capsule);

            Set(followCamera, "target", root.transform);
            Set(followCamera, "motor", motor);
            Set(followCamera, "input", input);
            Set(followCamera, "trackingPivot", pivot);
            Set(followCamera, "brain", brain);
            Set(followCamera, "thirdPersonCamera", thirdPerson);
            Set(followCamera, "topDownCamera", topDown);
            Set(followCamera, "isometricCamera", isometric);
            Set(followCamera, "visibilityRenderers", new[] { skeleton.Skin });
            Set(followCamera, "visibilityProbes", new[] { skeleton.Head, skeleton.Chest });

            Set(cadence, "visualRoot", visual);
            Set(rig, "motor", motor);
            Set(rig, "traversal", traversal);
            Set(rig, "visual", visual);
            Set(rig, "head", skeleton.Head);
            Set(rig, "lookReference", cameraObject.transform);
            Set(rig, "spine", new[] { skeleton.Spine, skeleton.Chest, skeleton.UpperChest });
            Set(rig, "tail", skeleton.Tail);
            Set(rig, "legs", skeleton.Legs);
            Set(rig, "adaptiveAnimation", true);
            Set(rig, "poseCadence", cadence);
            Set(rig, "groundGeometry", ground);
            Set(stop, "groundGeometry", ground);
            var paws = new RaccoonStopTransition.Paw[4];
            for (var i = 0; i < 4; i++)
            {
                var leg = skeleton.Legs[i];
                paws[i] = new RaccoonStopTransition.Paw { upper = leg.upper, middle = leg.middle, lower = leg.lower, tip = leg.paw, soleHeight = leg.soleHeight };
            }

            Set(stop, "motor", motor);
            Set(stop, "animator", animator);
            Set(stop, "bones", skeleton.Bones.ToArray());
            Set(stop, "paws", paws);
            Set(animation, "motor", motor);
            Set(animation, "animator", animator);
            Set(animation, "traversal", traversal);
            Set(animation, "stopTransition", stop);
            Set(animation, "hybridController", Controller("Raccoon Hybrid Locomotion"));
            if (standalone)
            {
                return root;
            }

            root.AddComponent<QuantumEntityView>();
            var view = root.AddComponent<QuantumRaccoonView>();
            view.Motor = motor;
            view.Traversal = traversal;
            view.Input = input;
            view.FollowCamera = followCamera;
            view.Capsule = capsule;
            view.Target = target;
            view.VisualRenderer = skeleton.Skin;
            view.OwnerOnly = new Behaviour[] { followCamera, brain, camera, listener, thirdPerson, topDown, isometric };
            // The view enables input for the local raccoon only; enabled here, a remote raccoon would take the cursor first.
            input.enabled = false;

            var carry = root.AddComponent<RaccoonCarryRig>();
            carry.View = view;
            carry.Animator = animator;
            carry.GroundRig = rig;
            carry.StopRig = stop;
            carry.BodyRoot = root.transform;
            carry.MouthSocket = skeleton.MouthSocket;
            carry.CarrySocket = skeleton.CarrySocket;
            carry.OverheadSocket = skeleton.OverheadSocket;
            carry.Skin = skeleton.Skin;
            carry.UprightMesh = skeleton.UprightMesh;
            carry.Jaw = skeleton.Jaw;
            carry.ClosedJawRotation = skeleton.Jaw.localRotation;
            carry.LowerBitePoint = skeleton.LowerBitePoint;
            carry.LeftArm = skeleton.Arm(0);
            carry.RightArm = skeleton.Arm(1);
            carry.LeftPaw = skeleton.Legs[0].paw;
            carry.RightPaw = skeleton.Legs[1].paw;
            carry.HindLegs = new[] { skeleton.Legs[2], skeleton.Legs[3] };
            carry.Chest = skeleton.Chest;
            carry.UprightSpine = new[] { skeleton.Chest, skeleton.UpperChest, skeleton.Neck };
            carry.Head = skeleton.Head;
            carry.Tail = skeleton.Tail;
            carry.PoseCadence = cadence;
            carry.GroundGeometry = ground;
            return root;
        }

        /// <summary>
        /// The placeholder raccoon skeleton: named empty bones in the places the rigs expect (metres,
        /// +Z forward, feet at 0), a skinned body over them, and the mouth, carry and overhead sockets.
        /// </summary>
        sealed class Skeleton
        {
            public readonly List<Transform> Bones = new();
            public readonly Transform Hips, Spine, Chest, UpperChest, Neck, Head, Jaw, LowerBitePoint, LeftEar, RightEar;
            public readonly Transform MouthSocket, CarrySocket, OverheadSocket;
            public readonly Transform[] Tail;

            /// <summary>Front left, front right, rear left, rear right.</summary>
            public readonly RaccoonHeist.RaccoonRig.Leg[] Legs = new RaccoonHeist.RaccoonRig.Leg[4];
            public readonly SkinnedMeshRenderer Skin;
            public readonly Mesh UprightMesh;
            readonly Transform top;

            public Skeleton(Transform top, Material material)
            {
                this.top = top;
                Hips = Bone(top, "Hips", 0f, 0.30f, -0.12f);
                Spine = Bone(Hips, "Spine", 0f, 0.31f, 0f);
                Chest = Bone(Spine, "Chest", 0f, 0.32f, 0.1f);
                UpperChest = Bone(Chest, "UpperChest", 0f, 0.33f, 0.17f);
                Neck = Bone(UpperChest, "Neck", 0f, 0.36f, 0.22f);
                Head = Bone(Neck, "Head", 0f, 0.4f, 0.28f);
                Jaw = Bone(Head, "Jaw", 0f, 0.37f, 0.32f);
                // The jaw hangs from the skull rolled half a turn, as in the art: a negative pitch about its own X opens the mouth downward.
                Jaw.localRotation = Quaternion.Euler(0f, 0f, 180f);
                LeftEar = Bone(Head, "Ear.L", -0.04f, 0.46f, 0.27f);
                RightEar = Bone(Head, "Ear.R", 0.04f, 0.46f, 0.27f);
                Legs[0] = Leg(UpperChest, "Front", ".L", -0.07f, 0.17f, 0.02f);
                Legs[1] = Leg(UpperChest, "Front", ".R", 0.07f, 0.17f, 0.02f);
                Legs[2] = Leg(Hips, "Hind", ".L", -0.07f, -0.13f, 0.03f);
                Legs[3] = Leg(Hips, "Hind", ".R", 0.07f, -0.13f, 0.03f);
                var tail1 = Bone(Hips, "Tail1", 0f, 0.3f, -0.22f);
                var tail2 = Bone(tail1, "Tail2", 0f, 0.28f, -0.34f);
                Tail = new[] { tail1, tail2, Bone(tail2, "Tail3", 0f, 0.25f, -0.46f) };

                // Sockets are not bones: nothing poses them, they ride on the bones they hang from.
                LowerBitePoint = Point(Jaw, "LowerBitePoint", 0f, 0.36f, 0.4f);
                MouthSocket = Point(Head, "MouthSocket", 0f, 0.385f, 0.4f);
                OverheadSocket = Point(Head, "OverheadSocket", 0f, 0.52f, 0.26f);
                CarrySocket = Point(Chest, "CarrySocket", 0f, 0.3f, 0.32f);

                var skin = new GameObject("Body");
                skin.transform.SetParent(top, false);
                Skin = skin.AddComponent<SkinnedMeshRenderer>();
                Skin.sharedMaterial = material;
                Skin.rootBone = Hips;
                Skin.bones = Bones.ToArray();
                Skin.sharedMesh = BodyMesh("Raccoon Body", 0f);
                // The upright carry shape shares the body's vertex order; only its points move.
                UprightMesh = BodyMesh("Raccoon Upright Body", 0.12f);
            }

            /// <summary>The three arm joints of a front leg (0 left, 1 right), as the carry and driver rigs take them.</summary>
            public Transform[] Arm(int side) => new[] { Legs[side].upper, Legs[side].middle, Legs[side].lower };

            RaccoonHeist.RaccoonRig.Leg Leg(Transform parent, string prefix, string side, float x, float z, float sole)
            {
                var upper = Bone(parent, prefix + "UpperLeg" + side, x, 0.29f, z - 0.01f);
                var middle = Bone(upper, prefix + "LowerLeg" + side, x, 0.19f, z + 0.03f);
                var lower = Bone(middle, prefix + "Foot" + side, x, 0.09f, z - 0.02f);
                var paw = Bone(lower, prefix + "Paw" + side, x, sole, z + 0.01f);
                return new RaccoonHeist.RaccoonRig.Leg { upper = upper, middle = middle, lower = lower, paw = paw, soleHeight = sole };
            }

            Transform Bone(Transform parent, string name, float x, float y, float z)
            {
                var bone = Point(parent, name, x, y, z);
                Bones.Add(bone);
                return bone;
            }

            // Placed by its position in the skeleton's own space, whatever the scale above it.
            Transform Point(Transform parent, string name, float x, float y, float z)
            {
                var point = new GameObject(name).transform;
                point.SetParent(parent, false);
                point.localPosition = parent.InverseTransformPoint(top.TransformPoint(new Vector3(x, y, z)));
                return point;
            }

            // A box around the body in the hips' space, every vertex bound to the hips.
            static Mesh BodyMesh(string name, float lift)
            {
                var mesh = CubeMesh(name);
                var vertices = mesh.vertices;
                for (var i = 0; i < vertices.Length; i++)
                {
                    vertices[i] = Vector3.Scale(vertices[i], new Vector3(0.2f, 0.22f, 0.6f)) + new Vector3(0f, lift * (vertices[i].z + 0.5f), 0.12f);
                }

                mesh.vertices = vertices;
                mesh.boneWeights = Array.ConvertAll(vertices, _ => new BoneWeight { boneIndex0 = 0, weight0 = 1f });
                return mesh;
            }
        }

        /// <summary>
        /// The locomotion controller as data: the base layer's states RaccoonAnimation plays and the stop
        /// transition tags, the carry and sneak layers RaccoonCarryRig weights, and the parameters both set.
        /// </summary>
        static RuntimeAnimatorController Controller(string name)
        {
            var controller = new RuntimeAnimatorController { name = name };
            var baseLayer = new RuntimeAnimatorController.Layer { name = "Base Layer", defaultWeight = 1f };
            baseLayer.states.Add(State("Idle", "Idle", 2f, true));
            baseLayer.states.Add(State("Locomotion", "", 0.8f, true));
            baseLayer.states.Add(State("Hybrid Pivot", "", 0.6f, false));
            baseLayer.states.Add(State("Takeoff", "", 0.2f, false));
            baseLayer.states.Add(State("Rise", "", 0.4f, true));
            baseLayer.states.Add(State("Fall", "", 0.4f, true));
            baseLayer.states.Add(State("Land", "", 0.25f, false));
            baseLayer.states.Add(State("Idle Variation 1", "Idle", 3f, false));
            controller.layers.Add(baseLayer);
            foreach (var layerName in new[] { "Box Carry", "Overhead Carry", "Burglar Sneak" })
            {
                var layer = new RuntimeAnimatorController.Layer { name = layerName };
                layer.states.Add(State(layerName, "", 1f, true));
                controller.layers.Add(layer);
            }

            foreach (var parameter in new[] { "Speed", "Turn", "TurnPlayback", "VerticalSpeed", "Landing", "StrideRate", "JumpPose", "LandRate", "LandingApproach", "JumpTravel", "AirborneBlend", "AirbornePoseTime", "MotionVariant", "CarrySpeed", "CarryPhase", "SneakMotion" })
            {
                controller.parameters.Add(new RuntimeAnimatorController.Parameter { name = parameter, type = AnimatorControllerParameterType.Float });
            }

            foreach (var parameter in new[] { "Moving", "Turning", "Grounded", "Preparing" })
            {
                controller.parameters.Add(new RuntimeAnimatorController.Parameter { name = parameter, type = AnimatorControllerParameterType.Bool });
            }

            controller.parameters.Add(new RuntimeAnimatorController.Parameter { name = "IdleVariation", type = AnimatorControllerParameterType.Int, defaultInt = -1 });
            controller.parameters.Add(new RuntimeAnimatorController.Parameter { name = "Jump", type = AnimatorControllerParameterType.Trigger });
            return controller;
        }

        static RuntimeAnimatorController.State State(string name, string tag, float length, bool loop) =>
            new() { name = name, tag = tag, motion = Clip(name, length, loop) };

        // Blank clips: only their length and looping are used.
        static AnimationClip Clip(string name, float length, bool loop) => new() { name = name, length = length, isLooping = loop };

        static InputActionAsset controls;

        /// <summary>The game's input actions, read once from the JSON file beside the program (or in the source tree when run from elsewhere).</summary>
        public static InputActionAsset Controls()
        {
            if (controls != null)
            {
                return controls;
            }

            var path = Path.Combine(AppContext.BaseDirectory, ControlsFile);
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); !File.Exists(path) && dir != null; dir = dir.Parent)
            {
                path = Path.Combine(dir.FullName, "001_RaccoonHeist", "Input", ControlsFile);
            }

            controls = InputActionAsset.FromJson(File.ReadAllText(path));
            controls.name = "RaccoonControls";
            return controls;
        }

        // One placeholder material; its shader declares the properties the views set per renderer.
        static Material Placeholder()
        {
            var shader = Shader.Find("RaccoonHeist/Placeholder") ?? new Shader("RaccoonHeist/Placeholder", "_BaseColor", "_PlayerTint", "_CleanSkin", "_OcclusionProtected");
            return new Material(shader) { name = "Placeholder" };
        }

        static Transform Child(Transform parent, string name, Vector3 localPosition)
        {
            var child = new GameObject(name).transform;
            child.SetParent(parent, false);
            child.localPosition = localPosition;
            return child;
        }

        // A unit cube mesh scaled to size: the shape of every placeholder part.
        static void Box(Transform parent, string name, Vector3 localPosition, Vector3 size, Material material)
        {
            var box = Child(parent, name, localPosition);
            box.localScale = size;
            box.gameObject.AddComponent<MeshFilter>().sharedMesh = CubeMesh(name);
            box.gameObject.AddComponent<MeshRenderer>().sharedMaterial = material;
        }

        static Mesh CubeMesh(string name)
        {
            var vertices = new Vector3[8];
            for (var i = 0; i < 8; i++)
            {
                vertices[i] = new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f);
            }

            var mesh = new Mesh { name = name, vertices = vertices, normals = Array.ConvertAll(vertices, v => v.normalized) };
            mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            return mesh;
        }

        static Light Lamp(Transform parent, string name, Vector3 localPosition) =>
            Child(parent, name, localPosition).gameObject.AddComponent<Light>();

        // The prefab file's private [SerializeField] values.
        static void Set(object target, string field, object value)
        {
            var info = target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                ?? throw new MissingFieldException(target.GetType().Name, field);
            info.SetValue(target, value);
        }
    }
}
