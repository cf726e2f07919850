/*
 * Holds a level's authored content as one Quantum asset: spawn positions and yaw, references to
 * the content catalog, controller settings and player view, and arrays describing vehicles,
 * vehicle stations, loot, doors, cameras and conveyors. The definition classes below are plain
 * serializable records with no behavior. Each array field starts as an empty array rather than
 * null, so a freshly constructed asset can be iterated without a null check.
 */
using Photon.Deterministic;

namespace Quantum
{
  public class HeistWorld : AssetObject
  {
    /// <summary>
    /// Holds positions only; the single SpawnYaw field is the only heading stored with them.
    /// </summary>
    public FPVector3[] Spawns = System.Array.Empty<FPVector3>();
    public AssetRef<HeistContentCatalog> ContentCatalog;
    public AssetRef<KCCSettings> Controller;
    public AssetRef<EntityView> PlayerView;
    public FP SpawnYaw;
    public HeistVehicleDefinition[] Vehicles = System.Array.Empty<HeistVehicleDefinition>();
    public HeistVehicleStationDefinition[] VehicleStations = System.Array.Empty<HeistVehicleStationDefinition>();
    public HeistLootDefinition[] Loot = System.Array.Empty<HeistLootDefinition>();
    public AssetRef<EntityPrototype> LootPrototype;
    public HeistDoorDefinition[] Doors = System.Array.Empty<HeistDoorDefinition>();
    public HeistCameraDefinition[] Cameras = System.Array.Empty<HeistCameraDefinition>();
    public HeistConveyorDefinition[] Conveyors = System.Array.Empty<HeistConveyorDefinition>();
    public string ContentVersion;
    public HeistLocomotionData Locomotion;
  }

  [System.Serializable]
  public class HeistLootDefinition
  {
    public string Name;
    public AssetRef<EntityView> View;
    public FPVector3 Position;
    public FPVector3 Extents;
    /// <summary>
    /// Rotations in these definitions are stored as FPQuaternion directly, unlike the degree
    /// vectors on component prototypes that go through FPQuaternion.Euler.
    /// </summary>
    public FPQuaternion Rotation;
    public FPVector3 MouthCarryCenter;
    public FPQuaternion MouthCarryRotation;
    public FP Range;
    public FP Weight;
    public FP WalkMultiplier;
    public FP SprintMultiplier;
    public HeistCarryMode CarryMode;
    public int Layer;
  }

  [System.Serializable]
  public class HeistVehicleStationDefinition
  {
    public FPVector3 Position;
    public FPVector3 SpawnPosition;
    public FPQuaternion SpawnRotation;
    public FP Range;
    /// <summary>
    /// Each choice pairs a vehicle prototype with a HeistVehicleConfig, the asset type that the
    /// HeistVehicle component's Config refers to and that HeistVehicleSeats resolves with
    /// FindAsset.
    /// </summary>
    public HeistVehicleChoice[] Choices = System.Array.Empty<HeistVehicleChoice>();
  }

  [System.Serializable]
  public class HeistVehicleChoice
  {
    public string Name;
    public AssetRef<EntityPrototype> Prototype;
    public AssetRef<HeistVehicleConfig> Config;
  }

  [System.Serializable]
  public class HeistVehicleDefinition
  {
    public AssetRef<EntityPrototype> Prototype;
    public AssetRef<HeistVehicleConfig> Config;
    public FPVector3 Position;
    public FPQuaternion Rotation;
  }

  [System.Serializable]
  public class HeistDoorDefinition
  {
    public FPVector3 Position;
    public FPVector3 Center;
    public FPVector3 Extents;
    public FPQuaternion Rotation;
    public FP OpeningAngle;
    public FP OpeningSpeed;
    public FP ClosingSpeed;
    public FP Response;
    public FP HoldTime;
    public FP PushReach;
    public bool Locked;
    public int Layer;
    public int[] FrameColliders = System.Array.Empty<int>();
  }

  [System.Serializable]
  public class HeistCameraDefinition
  {
    public FPVector3 Origin;
    public FPQuaternion Heading;
    public FP Aim;
    public FP Tilt;
    public FP Start;
    public FP End;
    public FP Speed;
    public FP Pause;
    public FP Phase;
    public FP HorizontalFov;
    public FP VerticalFov;
    public FP Range;
    public FP Near;
    public bool CustomLimits;
    public int ObstructionMask;
    public int[] IgnoredColliders = System.Array.Empty<int>();
  }

  [System.Serializable]
  public class HeistConveyorDefinition
  {
    public int StaticCollider;
    public FPVector3 Velocity;
  }
}
