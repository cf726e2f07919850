/*
 * Spawns vehicles from stations. When a raccoon that is neither in a vehicle nor caught stands in
 * a station's range, Interact cycles that station's Selection with the next/previous inputs and,
 * on Interact, spawns the chosen vehicle at the pad. The spawn is refused if the station's
 * previous vehicle has a driver or people near it, or if the pad overlaps another body or person.
 * Each outcome is written to Feedback, and a successful spawn destroys the previous vehicle.
 */
using Photon.Deterministic;
using Quantum.Physics3D;

namespace Quantum
{
    public static unsafe class HeistVehicleStations
    {
        /// <summary>
        /// Feedback codes kept in station state; Ready is restored whenever the selection changes.
        /// </summary>
        public const int Ready = 0, Spawned = 1, Occupied = 2, PadBlocked = 3;

        public static bool InRange(HeistVehicleStationDefinition station, FPVector3 feet)
        { return (feet - station.Position).SqrMagnitude <= station.Range * station.Range; }

        /// <summary>
        /// Returns true whenever a station in range takes the input, even if nothing spawns. Only
        /// the first station in range is handled.
        /// </summary>
        public static bool Interact(Frame frame, HeistRaccoon* raccoon, FPVector3 feet, Input* input)
        {
            if (raccoon->Vehicle.IsValid || raccoon->Caught) return false;
            var world = frame.FindAsset<HeistWorld>(frame.RuntimeConfig.HeistWorld);
            var filter = frame.Filter<HeistVehicleStationState>();
            while (filter.NextUnsafe(out _, out var state))
            {
                var definition = world.VehicleStations[state->Index];
                if (!InRange(definition, feet)) continue;
                int count = definition.Choices.Length;
                // A station with no choices still swallows the input.
                if (count == 0) return true;
                int turn = (input->NextVehicle.WasPressed ? 1 : 0) - (input->PreviousVehicle.WasPressed ? 1 : 0);
                // Adding count before the modulo keeps it non-negative: Selection 0, turn -1,
                // count 3 gives (0 - 1 + 3) % 3 = 2.
                if (turn != 0) { state->Selection = (state->Selection + turn + count) % count; state->Feedback = Ready; }
                if (!input->Interact.WasPressed || state->Cooldown > 0) return true;
                // The cooldown starts before the checks, so refused attempts are throttled too.
                state->Cooldown = HeistMath.F(350);
                if (frame.TryGet<HeistVehicle>(state->Spawned, out var occupant) && (occupant.Driver.IsValid || PeopleNear(frame, frame.Get<Transform3D>(state->Spawned), frame.FindAsset<HeistVehicleConfig>(occupant.Config))))
                { state->Feedback = HeistVehicleStations.Occupied; return true; }
                var choice = definition.Choices[state->Selection];
                var config = frame.FindAsset<HeistVehicleConfig>(choice.Config);
                var pose = new Transform3D { Position = definition.SpawnPosition, Rotation = definition.SpawnRotation };
                // The pad check widens the body box on X and Z but not Y, and tests static,
                // kinematic and dynamic bodies.
                var hits = frame.Physics3D.OverlapShape(pose.Position + pose.Rotation * config.BodyCenter, pose.Rotation, Shape3D.CreateBox(config.BodyExtents + new FPVector3(HeistMath.F(150), 0, HeistMath.F(150))), -1, QueryOptions.HitStatics | QueryOptions.HitKinematics | QueryOptions.HitDynamics);
                for (int i = 0; i < hits.Count; i++)
                    if (!state->Spawned.IsValid || hits[i].Entity != state->Spawned)
                    { state->Feedback = HeistVehicleStations.PadBlocked; return true; }
                if (PeopleNear(frame, pose, config))
                { state->Feedback = HeistVehicleStations.PadBlocked; return true; }
                if (frame.Exists(state->Spawned)) frame.Destroy(state->Spawned);
                state->Spawned = HeistVehicles.Spawn(frame, new HeistVehicleDefinition { Prototype = choice.Prototype, Config = choice.Config, Position = pose.Position, Rotation = pose.Rotation }, -1);
                state->Feedback = HeistVehicleStations.Spawned;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Checks every raccoon, the interacting one included, in the pose's local frame. The box
        /// reaches further below the body than above it.
        /// </summary>
        static bool PeopleNear(Frame frame, Transform3D pose, HeistVehicleConfig config)
        {
            var inverse = FPQuaternion.Inverse(pose.Rotation);
            var people = frame.Filter<HeistRaccoon, Transform3D>();
            while (people.NextUnsafe(out _, out _, out var transform))
            {
                var offset = inverse * (transform->Position - pose.Position) - config.BodyCenter;
                if (FPMath.Abs(offset.X) < config.BodyExtents.X + HeistMath.F(500) && FPMath.Abs(offset.Z) < config.BodyExtents.Z + HeistMath.F(500) && offset.Y > -config.BodyExtents.Y - HeistMath.F(750) && offset.Y < config.BodyExtents.Y + HeistMath.F(250)) return true;
            }
            return false;
        }
    }
}
