using System;
using System.Linq;
using Photon.Deterministic;
using UnityEngine;

namespace Quantum {
  /// <summary>
  /// Per-vehicle tuning asset; the boarding and cabin members below index into authored arrays
  /// without bounds checks, so array contents must match the flags that enable them.
  /// </summary>
  public class HeistVehicleConfig : AssetObject {
    [Serializable]
    public struct CabinBox { public FPVector3 Center, Extents, Euler; }
    // Chassis
    /// <summary>Mass in kilograms. Edit outside Play Mode, then use Bake Active Co-op Level. Each vehicle has its own config asset.</summary>
    [Header("Chassis"), Tooltip("Mass in kilograms. Edit outside Play Mode, then use Bake Active Co-op Level. Each vehicle has its own config asset.")] public FP Mass = 1250;
    /// <summary>Collision half-size in metres, relative to the vehicle root. Geometry must match the vehicle art.</summary>
    [Tooltip("Collision half-size in metres, relative to the vehicle root. Geometry must match the vehicle art.")] public FPVector3 BodyExtents = new FPVector3(HeistMath.F(1020), HeistMath.F(560), HeistMath.F(2750));
    /// <summary>Apply the authored center after body creation. Disabled uses Quantum's collider centroid.</summary>
    [Tooltip("Apply the authored center after body creation. Disabled uses Quantum's collider centroid.")] public bool OverrideCenterOfMass;
    /// <summary>
    /// Local offset of the collision box; the station spawn check rotates this into world space
    /// before testing overlaps.
    /// </summary>
    public FPVector3 BodyCenter = new FPVector3(0, HeistMath.F(800), HeistMath.F(130));
    public FPVector3 CenterOfMass = new FPVector3(0, HeistMath.F(460), HeistMath.F(150));
    /// <summary>Rotational inertia multiplier. Keep positive; the buses use 0.15 to retain fixed-point rotation response.</summary>
    [Tooltip("Rotational inertia multiplier. Keep positive; the buses use 0.15 to retain fixed-point rotation response.")] public FP InertiaScale = 1;

    // Wheels and suspension
    /// <summary>Wheel mount positions in local metres: front axle first, then rear axle pairs, left then right.</summary>
    [Header("Wheels and suspension"), Tooltip("Wheel mount positions in local metres: front axle first, then rear axle pairs, left then right.")]
    public FPVector3[] Wheels = {
      new FPVector3(-HeistMath.F(893), HeistMath.F(630), HeistMath.F(1922)), new FPVector3(HeistMath.F(893), HeistMath.F(630), HeistMath.F(1922)),
      new FPVector3(-HeistMath.F(893), HeistMath.F(680), -HeistMath.F(1355)), new FPVector3(HeistMath.F(893), HeistMath.F(680), -HeistMath.F(1355))
    };
    // Wheel diameters: front 710 mm, rear 812 mm.
    public FP FrontWheelRadius = HeistMath.F(355), RearWheelRadius = HeistMath.F(406);
    /// <summary>
    /// Suspension and anti-roll values are used together; retune them as a set.
    /// </summary>
    public FP SuspensionLength = HeistMath.F(430), Spring = 30000, Damper = 3500, AntiRoll = 4500;

    // Engine and brakes
    /// <summary>Drive force in newtons. Increase for stronger acceleration; mass and tire grip also affect acceleration.</summary>
    [Header("Engine and brakes"), Tooltip("Drive force in newtons. Increase for stronger acceleration; mass and tire grip also affect acceleration.")] public FP EngineForce = 10500;
    /// <summary>Braking force in newtons.</summary>
    [Tooltip("Braking force in newtons.")] public FP BrakeForce = 19000;
    /// <summary>
    /// Rolling resistance works alongside the brake and drag values.
    /// </summary>
    public FP RollingResistance = 260;
    /// <summary>Forward engine cutoff in metres / second; drive force tapers near this speed. Multiply by 3.6 for km/h (34 m/s = 122.4 km/h).</summary>
    [Tooltip("Forward engine cutoff in metres / second; drive force tapers near this speed. Multiply by 3.6 for km/h (34 m/s = 122.4 km/h).")] public FP TopSpeed = 34;
    /// <summary>Reverse engine cutoff in metres / second; drive force tapers near this speed.</summary>
    [Tooltip("Reverse engine cutoff in metres / second; drive force tapers near this speed.")] public FP ReverseSpeed = 9;
    public FP AeroDrag = HeistMath.F(450), Downforce = 8;

    // Steering and grip
    /// <summary>Steering angle in degrees at low speed.</summary>
    [Header("Steering and grip"), Tooltip("Steering angle in degrees at low speed.")] public FP LowSpeedSteer = 42;
    /// <summary>Steering angle in degrees at 24 m/s and above (86.4 km/h).</summary>
    [Tooltip("Steering angle in degrees at 24 m/s and above (86.4 km/h).")] public FP HighSpeedSteer = 13;
    /// <summary>Steering response in degrees / second.</summary>
    [Tooltip("Steering response in degrees / second.")] public FP SteerRate = 200;
    /// <summary>
    /// Front and rear grip are separate so the rear can be tuned to slide more; handbrake grip is
    /// kept below rear grip.
    /// </summary>
    public FP TireGrip = HeistMath.F(1800), CornerStiffness = 12, RearGrip = HeistMath.F(1060), HandbrakeGrip = HeistMath.F(300);
    /// <summary>The two front wheels use the front radius; all other wheels use the rear radius.</summary>
    public FP WheelRadius(int wheel) => wheel < 2 ? FrontWheelRadius : RearWheelRadius;

    // Boarding and cabin
    /// <summary>Maximum entry distance in metres.</summary>
    [Header("Boarding and cabin"), Tooltip("Maximum entry distance in metres.")] public FP EntryRange = HeistMath.F(1900);
    /// <summary>Maximum speed in metres / second at which entry/exit is allowed.</summary>
    [Tooltip("Maximum speed in metres / second at which entry/exit is allowed.")] public FP ExitMaxSpeed = HeistMath.F(1800);
    /// <summary>
    /// Seat position in local space; CabClimbPoint ends its blend at the seat it is given.
    /// </summary>
    public FPVector3 Seat = new FPVector3(-HeistMath.F(420), HeistMath.F(750), HeistMath.F(100));
    /// <summary>
    /// WalkableInterior makes EntryPoint and ExitPoint ignore the side and boarding steps.
    /// </summary>
    public bool HasWindows = true, WalkableInterior;
    /// <summary>
    /// Bit mask read by CanEnter: bit 1 allows the left side (side &lt; 0), bit 2 allows the right
    /// side. A value of 3 allows both sides, and 0 blocks boarding.
    /// </summary>
    public int EntrySides = 3;
    public FP TransferTimeScale = 1;
    public FPVector3 Entrance, DriverAccessPoint;
    public CabinBox EntranceBlocker, EntranceRampStowed;
    public FPVector3 BoardingScale = FPVector3.One;
    public CabinBox[] CabinCollision = System.Array.Empty<CabinBox>();
    /// <summary>
    /// -1 means there is no ramp; RampBox must only be called when this indexes a valid
    /// CabinCollision entry.
    /// </summary>
    public int EntranceRampIndex = -1;
    /// <summary>
    /// extension 0 returns the stowed box and 1 returns the deployed CabinCollision box. Each field
    /// is interpolated linearly and separately, including Euler angles.
    /// </summary>
    public CabinBox RampBox(FP extension) {
      var deployed = CabinCollision[EntranceRampIndex];
      return new CabinBox {
        Center = FPVector3.Lerp(EntranceRampStowed.Center, deployed.Center, extension),
        Extents = FPVector3.Lerp(EntranceRampStowed.Extents, deployed.Extents, extension),
        Euler = FPVector3.Lerp(EntranceRampStowed.Euler, deployed.Euler, extension)
      }; }
    public FPVector3[] BoardingSteps = Array.Empty<FPVector3>(), LeftBoardingSteps = Array.Empty<FPVector3>();
    /// <summary>
    /// At least six steps are required because CabClimbPoint and CabHopEnd read steps[0], [2], [3]
    /// and [4].
    /// </summary>
    public bool UsesSteps => BoardingSteps != null && BoardingSteps.Length >= 6;
    /// <summary>
    /// The left path is used only for side &lt; 0 and only when it has the six points UsesSteps
    /// asks of the right; otherwise the right-hand BoardingSteps are reused.
    /// </summary>
    public FPVector3[] Steps(int side) => side < 0 && LeftBoardingSteps != null && LeftBoardingSteps.Length >= 6 ? LeftBoardingSteps : BoardingSteps;
    public bool CanEnter(int side) => (EntrySides & (side < 0 ? 1 : 2)) != 0;
    /// <summary>
    /// Scales each axis separately, then adds BoardingOffset after the scale, so the offset itself
    /// is never scaled.
    /// </summary>
    public FPVector3 BoardingPoint(FPVector3 p) { return new FPVector3(p.X * BoardingScale.X, p.Y * BoardingScale.Y, p.Z * BoardingScale.Z) + BoardingOffset; }
    // Boarding/exit
    public FPVector3 BoardingOffset = FPVector3.Zero;
    /// <summary>
    /// Priority order: walkable interior first, then the step path, then a default side point. side
    /// is multiplied in directly, so its sign chooses left or right.
    /// </summary>
    public FPVector3 EntryPoint(int side) => WalkableInterior ? DriverAccessPoint : UsesSteps ? Steps(side)[0] + FPVector3.Up * HeistMath.F(350) : BoardingPoint(new FPVector3(side * HeistMath.F(1350), HeistMath.F(350), HeistMath.F(100)));
    public FPVector3 ExitPoint(int side) => WalkableInterior ? DriverAccessPoint : UsesSteps ? Steps(side)[0] + FPVector3.Right * (side * HeistMath.F(450)) : BoardingPoint(new FPVector3(side * HeistMath.F(1750), HeistMath.F(900), 0));
    /// <summary>
    /// Uniform progress along the polyline. The index is clamped so that progress 1 with 6 steps
    /// gives f = 5 and i = 4, which lands exactly on the last step without reading past the end.
    /// </summary>
    public FPVector3 StepPoint(FP progress, int side) { var steps = Steps(side); var f = FPMath.Clamp01(progress) * (steps.Length - 1); int i = Math.Min(f.AsInt, steps.Length - 2); return FPVector3.Lerp(steps[i], steps[i + 1], f - i); }
    /// <summary>
    /// The hop phase ends later when the transfer is shorter or the step at index 4 is higher.
    /// TransferTimeScale must be non-zero because it is a divisor.
    /// </summary>
    public FP CabHopEnd(int side) => HeistMath.F(260) + (HeistMath.F(300) + Steps(side)[4].Y * HeistMath.F(100)) / (HeistVehicles.TransferDurationFor(side, HeistVehicles.Entering) * TransferTimeScale);
    /// <summary>
    /// Climb timeline by phase of t: walk to the first step, pause there, arc hop to step 2, settle
    /// onto the pedal, climb to step 3, then blend into the seat. Each phase starts where the
    /// previous one ended.
    /// </summary>
    public FPVector3 CabClimbPoint(FP progress, int side, FPVector3 outside, FPVector3 seat) {
      var steps = Steps(side); var t = FPMath.Clamp01(progress);
      if (t < HeistMath.F(160)) return FPVector3.Lerp(outside, steps[0], HeistVehicles.WalkTravel(t / HeistMath.F(160)));
      if (t < HeistMath.F(260)) return steps[0];
      var hopEnd = CabHopEnd(side);
      // The arc is a parabola 4u(1 - u) that peaks at u = 0.5 and is zero at both ends. Its height
      // never drops below the minimum, even when the two steps are level.
      if (t < hopEnd) { var u = (t - HeistMath.F(260)) / (hopEnd - HeistMath.F(260)); var arc = FPMath.Max(HeistMath.F(120), (steps[2].Y - steps[0].Y) * HeistMath.F(340)); return FPVector3.Lerp(steps[0], steps[2], u) + FPVector3.Up * (4 * u * (1 - u) * arc); }
      var settle = hopEnd + HeistMath.F(45); var pedal = steps[2] - FPVector3.Up * HeistMath.F(35);
      if (t < settle) return FPVector3.Lerp(steps[2], pedal, HeistMath.Smooth((t - hopEnd) / HeistMath.F(45)));
      // If hopEnd plus the settle time reaches the 700 boundary, this phase is skipped and the
      // path goes straight into the seat blend.
      if (t < HeistMath.F(700)) return FPVector3.Lerp(pedal, steps[3], HeistMath.Smooth((t - settle) / (HeistMath.F(700) - settle)));
      return FPVector3.Lerp(steps[3], seat, HeistMath.Smooth((t - HeistMath.F(700)) / HeistMath.F(300))); } }
}
