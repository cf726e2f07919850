/*
 * Turns authored component data into simulation components for the Heist components and the KCC
 * controller. Each ComponentPrototype follows the same path: AddToEntity starts from a default
 * component, Materialize copies the fields into it, and Frame.Set attaches it. Along the way, map
 * entity ids are resolved through the materialization context, degree vectors become quaternions,
 * and fixed-length arrays are copied element by element into fixed buffers. Input and KCCCollision
 * are struct prototypes with only Materialize, filling a struct the caller supplies.
 */
using System;

namespace Quantum.Prototypes
{
  /// <summary>
  /// Authoring form of HeistRaccoon; Materialize copies each field one to one, except the four
  /// entity ids and SupportRotation.
  /// </summary>
  [System.Serializable]
  [PrototypeAttribute(typeof(Quantum.HeistRaccoon))]
  public class HeistRaccoonPrototype : Quantum.ComponentPrototype<Quantum.HeistRaccoon> {
    public Quantum.PlayerRef Player;
    /// <summary>
    /// MapEntityId values name entities in the map being loaded rather than runtime EntityRefs;
    /// Materialize resolves them through the context.
    /// </summary>
    public Quantum.MapEntityId CarriedItem;
    public Quantum.MapEntityId Focus;
    public Quantum.MapEntityId Vehicle;
    public Quantum.MapEntityId SupportVehicle;
    public Photon.Deterministic.FPVector3 SupportPosition;
    /// <summary>
    /// Authored as a degree vector; the component receives the quaternion that FPQuaternion.Euler
    /// builds from it in Materialize.
    /// </summary>
    [Quantum.UnitAttribute(Quantum.Units.Degrees)]
    public Photon.Deterministic.FPVector3 SupportRotation;
    public Photon.Deterministic.FPVector3 Velocity;
    public Photon.Deterministic.FPVector3 Direction;
    public Photon.Deterministic.FPVector3 SurfaceVelocity;
    public Photon.Deterministic.FP VerticalSpeed;
    public Photon.Deterministic.FP AngularVelocity;
    public Photon.Deterministic.FP TurnRate;
    public Photon.Deterministic.FP TurnIntent;
    public Photon.Deterministic.FP Braking;
    public Int32 Motion;
    public Int32 MotionVariant;
    public Photon.Deterministic.FP MotionTime;
    public Photon.Deterministic.FP MotionDuration;
    public Photon.Deterministic.FP MotionSpeed;
    public Photon.Deterministic.FP MotionYaw;
    public Photon.Deterministic.FP MotionStartYaw;
    public Photon.Deterministic.FP GaitPhase;
    public Photon.Deterministic.FP LastGrounded;
    public Photon.Deterministic.FP JumpRequested;
    public Photon.Deterministic.FP LastJump;
    public Photon.Deterministic.FP Preparation;
    public Photon.Deterministic.FP PreparationDuration;
    public Photon.Deterministic.FP JumpHeight;
    public Photon.Deterministic.FP JumpBoost;
    public Photon.Deterministic.FP Recovery;
    public Photon.Deterministic.FP AirSpeed;
    public Photon.Deterministic.FP LandingSpeed;
    public Photon.Deterministic.FP LandingApproach;
    public Photon.Deterministic.FP JumpTravel;
    public Photon.Deterministic.FP Crouch;
    public Photon.Deterministic.FP Narrowness;
    public Photon.Deterministic.FP WallBias;
    public Photon.Deterministic.FP StepHeight;
    public Photon.Deterministic.FP BodyOffset;
    public Photon.Deterministic.FPVector3 SupportNormal;
    public Photon.Deterministic.FP Height;
    public Quantum.QBoolean Sneaking;
    public Quantum.QBoolean Moving;
    public Quantum.QBoolean Pivoting;
    public Quantum.QBoolean Preparing;
    public Quantum.QBoolean Caught;
    public Int32 JumpSequence;
    public Int32 AnticipationSequence;
    public Int32 LandingSequence;
    public Quantum.QBoolean HasPlan;
    public Quantum.QBoolean Assisting;
    public Photon.Deterministic.FPVector3 AssistStart;
    public Photon.Deterministic.FPVector3 AssistEnd;
    public Photon.Deterministic.FP AssistLift;
    public Photon.Deterministic.FP AssistDuration;
    public Photon.Deterministic.FP AssistTime;
    public Photon.Deterministic.FP AssistBlocked;
    /// <summary>
    /// Returns true only when Set reports ComponentAdded; any other SetResult gives false even
    /// though Set was still called. The component is filled on the stack first, so nothing reaches
    /// the entity until Materialize has finished.
    /// </summary>
    public override Boolean AddToEntity(Quantum.Core.FrameBase f, Quantum.EntityRef entity, in Quantum.PrototypeMaterializationContext context) {
      Quantum.HeistRaccoon component = default;
      // The cast assumes the FrameBase passed in is a Quantum.Frame, which Materialize's signature
      // requires.
      Materialize((Quantum.Frame)f, ref component, in context);
      return f.Set(entity, component) == Quantum.SetResult.ComponentAdded;
    }
    /// <summary>
    /// Assignment order does not matter here: each line writes a separate field of result and none
    /// is read back.
    /// </summary>
    public void Materialize(Quantum.Frame frame, ref Quantum.HeistRaccoon result, in Quantum.PrototypeMaterializationContext context = default(Quantum.PrototypeMaterializationContext)) {
      result.Player = this.Player;
      // FindMapEntity writes through an out parameter, so the component field is assigned on every
      // call, whether or not the id names a real entity.
      Quantum.PrototypeValidator.FindMapEntity(this.CarriedItem, in context, out result.CarriedItem);
      Quantum.PrototypeValidator.FindMapEntity(this.Focus, in context, out result.Focus);
      Quantum.PrototypeValidator.FindMapEntity(this.Vehicle, in context, out result.Vehicle);
      Quantum.PrototypeValidator.FindMapEntity(this.SupportVehicle, in context, out result.SupportVehicle);
      result.SupportPosition = this.SupportPosition;
      result.SupportRotation = Photon.Deterministic.FPQuaternion.Euler(this.SupportRotation);
      result.Velocity = this.Velocity;
      result.Direction = this.Direction;
      result.SurfaceVelocity = this.SurfaceVelocity;
      result.VerticalSpeed = this.VerticalSpeed;
      result.AngularVelocity = this.AngularVelocity;
      result.TurnRate = this.TurnRate;
      result.TurnIntent = this.TurnIntent;
      result.Braking = this.Braking;
      result.Motion = this.Motion;
      result.MotionVariant = this.MotionVariant;
      result.MotionTime = this.MotionTime;
      result.MotionDuration = this.MotionDuration;
      result.MotionSpeed = this.MotionSpeed;
      result.MotionYaw = this.MotionYaw;
      result.MotionStartYaw = this.MotionStartYaw;
      result.GaitPhase = this.GaitPhase;
      result.LastGrounded = this.LastGrounded;
      result.JumpRequested = this.JumpRequested;
      result.LastJump = this.LastJump;
      result.Preparation = this.Preparation;
      result.PreparationDuration = this.PreparationDuration;
      result.JumpHeight = this.JumpHeight;
      result.JumpBoost = this.JumpBoost;
      result.Recovery = this.Recovery;
      result.AirSpeed = this.AirSpeed;
      result.LandingSpeed = this.LandingSpeed;
      result.LandingApproach = this.LandingApproach;
      result.JumpTravel = this.JumpTravel;
      result.Crouch = this.Crouch;
      result.Narrowness = this.Narrowness;
      result.WallBias = this.WallBias;
      result.StepHeight = this.StepHeight;
      result.BodyOffset = this.BodyOffset;
      result.SupportNormal = this.SupportNormal;
      result.Height = this.Height;
      result.Sneaking = this.Sneaking;
      result.Moving = this.Moving;
      result.Pivoting = this.Pivoting;
      result.Preparing = this.Preparing;
      result.Caught = this.Caught;
      result.JumpSequence = this.JumpSequence;
      result.AnticipationSequence = this.AnticipationSequence;
      result.LandingSequence = this.LandingSequence;
      result.HasPlan = this.HasPlan;
      result.Assisting = this.Assisting;
      result.AssistStart = this.AssistStart;
      result.AssistEnd = this.AssistEnd;
      result.AssistLift = this.AssistLift;
      result.AssistDuration = this.AssistDuration;
      result.AssistTime = this.AssistTime;
      result.AssistBlocked = this.AssistBlocked;
    }
  }
}
namespace Quantum.Prototypes
{
  /// <summary>
  /// Camera prototype; only the four-element Exposure buffer needs more than a direct copy.
  /// </summary>
  [System.Serializable]
  [PrototypeAttribute(typeof(Quantum.HeistCamera))]
  public unsafe class HeistCameraPrototype : Quantum.ComponentPrototype<Quantum.HeistCamera> {
    public Int32 Index;
    /// <summary>
    /// Fixes the authored array at four elements to match the component's fixed buffer.
    /// </summary>
    [Quantum.ArrayLengthAttribute(4)]
    public Photon.Deterministic.FP[] Exposure = new Photon.Deterministic.FP[4];
    public Photon.Deterministic.FP Yaw;
    public override Boolean AddToEntity(Quantum.Core.FrameBase f, Quantum.EntityRef entity, in Quantum.PrototypeMaterializationContext context) {
      Quantum.HeistCamera component = default;
      Materialize((Quantum.Frame)f, ref component, in context);
      return f.Set(entity, component) == Quantum.SetResult.ComponentAdded;
    }
    public void Materialize(Quantum.Frame frame, ref Quantum.HeistCamera result, in Quantum.PrototypeMaterializationContext context = default(Quantum.PrototypeMaterializationContext)) {
      result.Index = this.Index;
      result.Yaw = this.Yaw;
      // CheckLength returns how many elements to copy for an expected length of 4, and the loop
      // copies only that many. GetPointer(i)[0] writes slot i of the component's fixed buffer in
      // place, which is why the class is unsafe.
      for (int i = 0, count = Quantum.PrototypeValidator.CheckLength(this.Exposure, 4, in context); i < count; ++i) {
        result.Exposure.GetPointer(i)[0] = this.Exposure[i];
      }
    }
  }
}
namespace Quantum.Prototypes
{
  /// <summary>
  /// Every door field copies straight across, with no resolving or conversion.
  /// </summary>
  [System.Serializable]
  [PrototypeAttribute(typeof(Quantum.HeistDoor))]
  public class HeistDoorPrototype : Quantum.ComponentPrototype<Quantum.HeistDoor> {
    public Int32 Index;
    public Photon.Deterministic.FP Angle;
    public Photon.Deterministic.FP Target;
    public Photon.Deterministic.FP AngularVelocity;
    public Photon.Deterministic.FP Hold;
    public Quantum.QBoolean Locked;
    public Quantum.QBoolean Blocked;
    public override Boolean AddToEntity(Quantum.Core.FrameBase f, Quantum.EntityRef entity, in Quantum.PrototypeMaterializationContext context) {
      Quantum.HeistDoor component = default;
      Materialize((Quantum.Frame)f, ref component, in context);
      return f.Set(entity, component) == Quantum.SetResult.ComponentAdded;
    }
    public void Materialize(Quantum.Frame frame, ref Quantum.HeistDoor result, in Quantum.PrototypeMaterializationContext context = default(Quantum.PrototypeMaterializationContext)) {
      result.Index = this.Index;
      result.Angle = this.Angle;
      result.Target = this.Target;
      result.AngularVelocity = this.AngularVelocity;
      result.Hold = this.Hold;
      result.Locked = this.Locked;
      result.Blocked = this.Blocked;
    }
  }
}
namespace Quantum.Prototypes
{
  /// <summary>
  /// Carrier is the one field that names another entity, so it is resolved like the raccoon's
  /// entity ids.
  /// </summary>
  [System.Serializable]
  [PrototypeAttribute(typeof(Quantum.HeistLoot))]
  public class HeistLootPrototype : Quantum.ComponentPrototype<Quantum.HeistLoot> {
    public Int32 Index;
    public Quantum.MapEntityId Carrier;
    public override Boolean AddToEntity(Quantum.Core.FrameBase f, Quantum.EntityRef entity, in Quantum.PrototypeMaterializationContext context) {
      Quantum.HeistLoot component = default;
      Materialize((Quantum.Frame)f, ref component, in context);
      return f.Set(entity, component) == Quantum.SetResult.ComponentAdded;
    }
    public void Materialize(Quantum.Frame frame, ref Quantum.HeistLoot result, in Quantum.PrototypeMaterializationContext context = default(Quantum.PrototypeMaterializationContext)) {
      result.Index = this.Index;
      Quantum.PrototypeValidator.FindMapEntity(this.Carrier, in context, out result.Carrier);
    }
  }
}
namespace Quantum.Prototypes
{
  /// <summary>
  /// DefinitionId is a plain int, not an asset reference, so nothing here checks that it names a
  /// real definition.
  /// </summary>
  [System.Serializable]
  [PrototypeAttribute(typeof(Quantum.HeistContent))]
  public class HeistContentPrototype : Quantum.ComponentPrototype<Quantum.HeistContent> {
    public Int32 DefinitionId;
    public Photon.Deterministic.FP Health;
    public override Boolean AddToEntity(Quantum.Core.FrameBase f, Quantum.EntityRef entity, in Quantum.PrototypeMaterializationContext context) {
      Quantum.HeistContent component = default;
      Materialize((Quantum.Frame)f, ref component, in context);
      return f.Set(entity, component) == Quantum.SetResult.ComponentAdded;
    }
    public void Materialize(Quantum.Frame frame, ref Quantum.HeistContent result, in Quantum.PrototypeMaterializationContext context = default(Quantum.PrototypeMaterializationContext)) {
      result.DefinitionId = this.DefinitionId;
      result.Health = this.Health;
    }
  }
}
namespace Quantum.Prototypes
{
  /// <summary>
  /// Authoring form of HeistVehicle, whose runtime fields Config, Driver, TransferPhase,
  /// TransferElapsed, TransferPoint, TransferRotation and DoorSide are read by HeistVehicleSeats
  /// each frame.
  /// </summary>
  [System.Serializable]
  [PrototypeAttribute(typeof(Quantum.HeistVehicle))]
  public unsafe class HeistVehiclePrototype : Quantum.ComponentPrototype<Quantum.HeistVehicle> {
    public Quantum.AssetRef<Quantum.HeistVehicleConfig> Config;
    /// <summary>
    /// Resolved in Materialize; HeistVehicleSeats skips a vehicle whose resolved Driver is not
    /// valid.
    /// </summary>
    public Quantum.MapEntityId Driver;
    public Int32 SpawnIndex;
    public Photon.Deterministic.FP Steering;
    public Photon.Deterministic.FP Throttle;
    public Photon.Deterministic.FP Brake;
    public Photon.Deterministic.FP Speed;
    public Photon.Deterministic.FP Slip;
    /// <summary>
    /// WheelRotation and Suspension each hold six slots, and Materialize passes the same length of
    /// 6 to CheckLength for each.
    /// </summary>
    [Quantum.ArrayLengthAttribute(6)]
    public Photon.Deterministic.FP[] WheelRotation = new Photon.Deterministic.FP[6];
    public Quantum.QBoolean Handbraking;
    public Quantum.QBoolean WindowsOpen;
    public Photon.Deterministic.FP WindowOpenAmount;
    /// <summary>
    /// HeistVehicleSeats skips its walkable and step paths when this is zero and compares other
    /// values with HeistVehicles.Entering and Exiting, so a nonzero authored value starts the
    /// vehicle mid-transfer.
    /// </summary>
    public Int32 TransferPhase;
    public Int32 TransferSequence;
    public Photon.Deterministic.FP TransferElapsed;
    public Photon.Deterministic.FPVector3 TransferPoint;
    [Quantum.UnitAttribute(Quantum.Units.Degrees)]
    public Photon.Deterministic.FPVector3 TransferRotation;
    /// <summary>
    /// HeistVehicleSeats multiplies sideways door offsets by this value, so its sign decides the
    /// door side; the value 1 also gets its own exit split.
    /// </summary>
    public Int32 DoorSide;
    public Int32 HeldDoorMask;
    public Photon.Deterministic.FP EntranceDoorAmount;
    public Photon.Deterministic.FP EntranceRampAmount;
    [Quantum.ArrayLengthAttribute(6)]
    public Photon.Deterministic.FP[] Suspension = new Photon.Deterministic.FP[6];
    public Int32 GroundedWheels;
    public override Boolean AddToEntity(Quantum.Core.FrameBase f, Quantum.EntityRef entity, in Quantum.PrototypeMaterializationContext context) {
      Quantum.HeistVehicle component = default;
      Materialize((Quantum.Frame)f, ref component, in context);
      return f.Set(entity, component) == Quantum.SetResult.ComponentAdded;
    }
    public void Materialize(Quantum.Frame frame, ref Quantum.HeistVehicle result, in Quantum.PrototypeMaterializationContext context = default(Quantum.PrototypeMaterializationContext)) {
      result.Config = this.Config;
      Quantum.PrototypeValidator.FindMapEntity(this.Driver, in context, out result.Driver);
      result.SpawnIndex = this.SpawnIndex;
      result.Steering = this.Steering;
      result.Throttle = this.Throttle;
      result.Brake = this.Brake;
      result.Speed = this.Speed;
      result.Slip = this.Slip;
      // Each fixed array gets its own bounded copy loop; every other field is a direct assignment
      // or an entity lookup.
      for (int i = 0, count = Quantum.PrototypeValidator.CheckLength(this.WheelRotation, 6, in context); i < count; ++i) {
        result.WheelRotation.GetPointer(i)[0] = this.WheelRotation[i];
      }
      result.Handbraking = this.Handbraking;
      result.WindowsOpen = this.WindowsOpen;
      result.WindowOpenAmount = this.WindowOpenAmount;
      result.TransferPhase = this.TransferPhase;
      result.TransferSequence = this.TransferSequence;
      result.TransferElapsed = this.TransferElapsed;
      result.TransferPoint = this.TransferPoint;
      result.TransferRotation = Photon.Deterministic.FPQuaternion.Euler(this.TransferRotation);
      result.DoorSide = this.DoorSide;
      result.HeldDoorMask = this.HeldDoorMask;
      result.EntranceDoorAmount = this.EntranceDoorAmount;
      result.EntranceRampAmount = this.EntranceRampAmount;
      // Same bounded copy as WheelRotation, with the length checked separately against 6.
      for (int i = 0, count = Quantum.PrototypeValidator.CheckLength(this.Suspension, 6, in context); i < count; ++i) {
        result.Suspension.GetPointer(i)[0] = this.Suspension[i];
      }
      result.GroundedWheels = this.GroundedWheels;
    }
  }
}
namespace Quantum.Prototypes
{
  /// <summary>
  /// Spawned is the only field naming an entity and the only one resolved; the other four copy
  /// directly.
  /// </summary>
  [System.Serializable]
  [PrototypeAttribute(typeof(Quantum.HeistVehicleStationState))]
  public class HeistVehicleStationStatePrototype : Quantum.ComponentPrototype<Quantum.HeistVehicleStationState> {
    public Int32 Index;
    public Int32 Selection;
    public Quantum.MapEntityId Spawned;
    public Int32 Feedback;
    public Photon.Deterministic.FP Cooldown;
    public override Boolean AddToEntity(Quantum.Core.FrameBase f, Quantum.EntityRef entity, in Quantum.PrototypeMaterializationContext context) {
      Quantum.HeistVehicleStationState component = default;
      Materialize((Quantum.Frame)f, ref component, in context);
      return f.Set(entity, component) == Quantum.SetResult.ComponentAdded;
    }
    public void Materialize(Quantum.Frame frame, ref Quantum.HeistVehicleStationState result, in Quantum.PrototypeMaterializationContext context = default(Quantum.PrototypeMaterializationContext)) {
      result.Index = this.Index;
      result.Selection = this.Selection;
      Quantum.PrototypeValidator.FindMapEntity(this.Spawned, in context, out result.Spawned);
      result.Feedback = this.Feedback;
      result.Cooldown = this.Cooldown;
    }
  }
}
namespace Quantum.Prototypes {
  /// <summary>
  /// Struct prototype for player input; it has no AddToEntity and only fills an Input the caller
  /// provides.
  /// </summary>
  [System.Serializable]
  [PrototypeAttribute(typeof(Quantum.Input))]
  public class InputPrototype : Quantum.StructPrototype {
    public Photon.Deterministic.FPVector2 Move;
    public Quantum.Button Sprint;
    public Quantum.Button Sneak;
    public Quantum.Button Jump;

    public Photon.Deterministic.FPVector2 Drive;
    public Quantum.Button Interact;
    public Quantum.Button Handbrake;
    public Quantum.Button ToggleWindows;
    public Quantum.Button PreviousVehicle;
    public Quantum.Button NextVehicle;

    public Photon.Deterministic.FPVector3 AimOrigin;
    public Photon.Deterministic.FPVector3 AimDirection;
    /// <summary>
    /// Button values are copied whole, so whatever state they hold comes across unchanged.
    /// </summary>
    public void Materialize(Quantum.Frame frame, ref Quantum.Input result, in Quantum.PrototypeMaterializationContext context = default(Quantum.PrototypeMaterializationContext)) {
      result.Move = this.Move;
      result.Sprint = this.Sprint;
      result.Sneak = this.Sneak;
      result.Jump = this.Jump;

      result.Drive = this.Drive;
      result.Interact = this.Interact;
      result.Handbrake = this.Handbrake;
      result.ToggleWindows = this.ToggleWindows;
      result.PreviousVehicle = this.PreviousVehicle;
      result.NextVehicle = this.NextVehicle;

      result.AimOrigin = this.AimOrigin;
      result.AimDirection = this.AimDirection;
    }
  }
}
namespace Quantum.Prototypes
{
  /// <summary>
  /// Only the settings asset reference is authored; the rest of KCC keeps the default value that
  /// AddToEntity starts from.
  /// </summary>
  [System.Serializable]
  [PrototypeAttribute(typeof(Quantum.KCC))]
  public unsafe class KCCPrototype : Quantum.ComponentPrototype<Quantum.KCC> {
    public Quantum.AssetRef<Quantum.KCCSettings> Settings;
    public override Boolean AddToEntity(Quantum.Core.FrameBase f, Quantum.EntityRef entity, in Quantum.PrototypeMaterializationContext context) {
      Quantum.KCC component = default;
      Materialize((Quantum.Frame)f, ref component, in context);
      return f.Set(entity, component) == Quantum.SetResult.ComponentAdded;
    }
    public void Materialize(Quantum.Frame frame, ref Quantum.KCC result, in Quantum.PrototypeMaterializationContext context = default(Quantum.PrototypeMaterializationContext)) {
      result.Settings = this.Settings;
    }
  }

  /// <summary>
  /// Struct prototype with only Materialize, which fills a KCCCollision the caller provides.
  /// </summary>
  [System.Serializable]
  [PrototypeAttribute(typeof(Quantum.KCCCollision))]
  public class KCCCollisionPrototype : Quantum.StructPrototype {
    /// <summary>
    /// Stored in the 8-bit QEnum8 wrapper; Materialize casts it back to EKCCCollisionSource.
    /// </summary>
    public Quantum.QEnum8<Quantum.EKCCCollisionSource> Source;
    public Quantum.MapEntityId Reference;
    public Quantum.AssetRef Processor;
    public void Materialize(Quantum.Frame frame, ref Quantum.KCCCollision result, in Quantum.PrototypeMaterializationContext context = default(Quantum.PrototypeMaterializationContext)) {
      result.Source = (Quantum.EKCCCollisionSource)this.Source;
      // Reference goes through FindMapEntity like the entity ids on the component prototypes;
      // Processor is a plain asset reference copied as is.
      Quantum.PrototypeValidator.FindMapEntity(this.Reference, in context, out result.Reference);
      result.Processor = this.Processor;
    }
  }
}
