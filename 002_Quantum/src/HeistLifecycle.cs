/*
 * Creates and removes the heist's world and per-player entities. OnInit reads the HeistWorld asset
 * named by the runtime config and creates one door entity per definition, with transform, door
 * state and box collider, and one entity per camera. A joining player gets a raccoon with
 * transform, motor, KCC and view at the spawn matching their player index. Removal and
 * disconnection both go through Remove, which tears that raccoon down.
 */
using Photon.Deterministic;

namespace Quantum {
    /// <summary>Builds doors and cameras at start, spawns one raccoon per seat, and cleans up when a player leaves.</summary>
    public class HeistLifecycle : SystemSignalsOnly, ISignalOnPlayerAdded, ISignalOnPlayerRemoved, ISignalOnPlayerDisconnected {
        public override void OnInit(Frame frame) {
            HeistWorld world = frame.FindAsset<HeistWorld>(frame.RuntimeConfig.HeistWorld);
            for (int index = 0; index < world.Doors.Length; index++) {
                HeistDoorDefinition door = world.Doors[index];
                EntityRef entity = frame.Create();
                frame.Add(entity, new Transform3D { Position = door.Position, Rotation = door.Rotation });
                // Index ties the entity back to its entry in world.Doors.
                frame.Add(entity, new HeistDoor { Index = index, Locked = door.Locked });
                frame.Add(entity, PhysicsCollider3D.Create(frame, Shape3D.CreateBox(door.Extents, door.Center), layer: door.Layer));
            }
            // Camera entities carry only their index, with no transform or collider.
            for (int index = 0; index < world.Cameras.Length; index++) frame.Add(frame.Create(), new HeistCamera { Index = index });
        }

        public unsafe void OnPlayerAdded(Frame frame, PlayerRef player, bool firstTime) {
            // A player that already owns a raccoon keeps it.
            var seats = frame.Filter<HeistRaccoon>();
            while (seats.NextUnsafe(out _, out var seated)) if (seated->Player == player) return;
            HeistWorld world = frame.FindAsset<HeistWorld>(frame.RuntimeConfig.HeistWorld);
            // The player index doubles as the seat, choosing both the spawn point and the camera
            // exposure slot.
            int seat = (int)player;
            // Indexes outside 0–3, or fewer than four spawns, throw instead of spawning.
            if (seat < 0 || seat >= 4 || world.Spawns.Length < 4) throw new System.InvalidOperationException("Heist requires four valid spawn points.");
            EntityRef entity = frame.Create();
            frame.Add(entity, new Transform3D { Position = world.Spawns[seat], Rotation = FPQuaternion.Euler(FP._0, world.SpawnYaw, FP._0) });
            // HeistMath.F gives a Height of 0.62 and an AirSpeed of 1.4, and the three timers
            // start at −1000 rather than zero.
            frame.Add(entity, new HeistRaccoon { Player = player, LastGrounded = -1000, LastJump = -1000, JumpRequested = -1000, Height = HeistMath.F(620), SupportNormal = FPVector3.Up, AirSpeed = HeistMath.F(1400) });
            frame.Add(entity, new KCC { Settings = world.Controller });
            frame.Add(entity, new View { Current = world.PlayerView });
            // Every newly occupied seat starts with clear camera exposure.
            var cameras = frame.Filter<HeistCamera>();
            while (cameras.NextUnsafe(out _, out var camera)) camera->Exposure[seat] = FP._0;
        }

        public void OnPlayerRemoved(Frame frame, PlayerRef player) => Remove(frame, player);
        public void OnPlayerDisconnected(Frame frame, PlayerRef player) => Remove(frame, player);

        /// <summary>
        /// Destroys only the first raccoon the player owns. When both removal and disconnection
        /// fire, the second call finds nothing and does nothing.
        /// </summary>
        private static unsafe void Remove(Frame frame, PlayerRef player) {
            var seats = frame.Filter<HeistRaccoon>();
            while (seats.NextUnsafe(out var entity, out var seated)) {
                if (seated->Player != player) continue;
                // Removed players drop carried items and release any vehicle they were driving.
                if (seated->CarriedItem.IsValid) HeistInteractions.PutDown(frame, entity, seated, frame.Get<Transform3D>(entity), true);
                if (seated->Vehicle.IsValid && frame.Unsafe.TryGetPointer<HeistVehicle>(seated->Vehicle, out var vehicle)) {
                    // The vehicle stays where it is, with no driver and its transfer phase reset
                    // to zero.
                    vehicle->Driver = EntityRef.None;
                    vehicle->TransferPhase = 0;
                }
                frame.Destroy(entity); break;
            }
        }
    }
}
