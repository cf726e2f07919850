/*
 * Drives player 0's raccoon through levels built by TestWorlds and checks its movement. The cases
 * cover walk, sprint and sneak speeds, turning, jumps, the jump buffer, coyote time, climbing
 * ramps and the bus entrance, jump assist, and animation-driven locomotion. Each case builds a
 * fresh session, sets Input by frame number, ticks, and reads the HeistRaccoon component and the
 * transform. Speed and Run own a session for their duration and return the motor state copied
 * before it is disposed.
 */
using System;
using System.Linq;
using Photon.Deterministic;
using Quantum;
using Xunit;
using Assert = Xunit.Assert;
using static RaccoonHeist.Tests.TestWorlds;
using HostLevel = RaccoonHeist.Host.Level;

namespace RaccoonHeist.Tests
{
    public unsafe class MovementTests
    {
        static Input Forward(bool sprint = false, bool sneak = false, bool jump = false) =>
            new Input { Move = new FPVector2(0, 1), Sprint = sprint, Sneak = sneak, Jump = jump };

        /// <summary>Planar speed over the last half second of a two second run.</summary>
        static float Speed(Func<int, Input> input, out HeistRaccoon motor)
        {
            var (world, map, _) = Level();
            using var session = Solo(world, map);
            session.Input = (slot, frame) => input(frame);
            // 90 ticks let the raccoon reach a steady speed. The 30 measured ticks are the last
            // half second of 120, so doubling the distance gives metres per second: 0.7 m becomes
            // 1.4 m/s.
            session.Tick(90);
            var from = session.Position;
            session.Tick(30);
            motor = session.Motor;
            return (session.Position - from).XZ.Magnitude.AsFloat * 2;
        }

        [Fact]
        public void WalkSprintAndSneakSpeeds()
        {
            Assert.InRange(Speed(_ => Forward(), out var walking), 1.3f, 1.5f);
            Assert.True(walking.Moving);
            Assert.InRange(Speed(_ => Forward(sprint: true), out _), 4.0f, 4.4f);
            Assert.InRange(Speed(_ => Forward(sneak: true), out var sneaking), 0.4f, 0.5f);
            Assert.True(sneaking.Sneaking);
            Assert.Equal(0f, Speed(_ => default, out var standing));
            Assert.False(standing.Moving);

            // Sprinting into a wall that stands on the floor brakes the motor to a stop.
            var (world, map, _) = Level(Box(0, 1.25, 2, 3, 1.25, 0.1));
            using var session = Solo(world, map);
            session.Input = (slot, frame) => Forward(sprint: true);
            session.Tick(120);
            Assert.True(session.Motor.Velocity.Magnitude < Meters(0.1), $"motor speed {session.Motor.Velocity.Magnitude} at {session.Position}");
        }

        [Fact]
        public void TurnsTowardTheInput()
        {
            var (world, map, _) = Level();
            using var session = Solo(world, map);
            // Full stick sideways; after 90 ticks facing.X above 0.98 means the raccoon has turned
            // to +X.
            session.Input = (slot, frame) => new Input { Move = new FPVector2(1, 0) };
            session.Tick(90);
            var facing = session.Frame.Get<Transform3D>(session.Raccoon).Rotation * FPVector3.Forward;
            Assert.True(facing.X > Meters(0.98), $"facing {facing}");
            Assert.True(session.Position.X > 0);
        }

        [Fact]
        public void JumpRisesAndLands()
        {
            var (world, map, _) = Level();
            using var session = Solo(world, map);
            // Jump is held for frames 30 to 59. The landing count is read after the first 30 ticks
            // so that any landing from the spawn is excluded.
            session.Input = (slot, frame) => new Input { Jump = frame >= 30 && frame < 60 };
            session.Tick(30);
            var landings = session.Motor.LandingSequence;
            var top = 0f;
            var rising = false;
            for (var tick = 0; tick < 90; tick++)
            {
                session.Tick();
                top = Math.Max(top, session.Position.Y.AsFloat);
                rising |= session.Motor.VerticalSpeed > 0;
            }
            Assert.True(rising);
            Assert.InRange(top, 0.8f, 1.0f);
            // Holding Jump for 30 frames still gives exactly one jump, and one landing follows it;
            // the apex must be 0.8 to 1.0 m and the raccoon must end grounded near y = 0.
            Assert.Equal(1, session.Motor.JumpSequence);
            Assert.Equal(landings + 1, session.Motor.LandingSequence);
            Assert.InRange(session.Position.Y.AsFloat, -0.01f, 0.02f);
            Assert.True(session.Frame.Get<KCC>(session.Raccoon).Data.IsGrounded);
        }

        /// <summary>Ticks until the raccoon's landing counter first rises, or -1.</summary>
        static int Run(HeistWorld world, Map map, Func<int, Input> input, int ticks, out HeistRaccoon motor)
        {
            using var session = Solo(world, map);
            session.Input = (slot, frame) => input(frame);
            var landed = -1;
            for (var tick = 1; tick <= ticks; tick++)
            {
                session.Tick();
                // The recorded value is Frame.Number, not the loop counter, so callers can compare
                // it with the frame number passed to Input.
                if (landed < 0 && session.Motor.LandingSequence > 0) landed = session.Frame.Number;
            }
            motor = session.Motor;
            return landed;
        }

        [Fact]
        public void WalksUpTheLevelsRampOntoItsPlatform()
        {
            // Takes the host level's Ramp and Platform boxes by name as colliders on top of the
            // floor, and moves the spawn to (16, 0, 9).
            var (world, map, _) = Level(new[] { "Ramp", "Platform" }.Select(box => HostLevel.Collider(HostLevel.Boxes[HostLevel.IndexOf(box)])).ToArray());
            world.Spawns[0] = Vector(16, 0, 9);
            using var session = Solo(world, map);
            session.Input = (slot, frame) => Forward();
            var climbing = false;
            for (var tick = 0; tick < 150; tick++)
            {
                session.Tick();
                // Being grounded at a height between 0.1 and 0.3 m shows the raccoon walked up the
                // slope rather than jumping; it must end about 0.4 m up, beyond z = 12.2.
                climbing |= session.Position.Y > Meters(0.1) && session.Position.Y < Meters(0.3) && session.Frame.Get<KCC>(session.Raccoon).Data.IsGrounded;
            }
            Assert.True(climbing);
            Assert.InRange(session.Position.Y.AsFloat, 0.38f, 0.42f);
            Assert.True(session.Position.Z > Meters(12.2), $"raccoon at {session.Position}");
        }

        /// <summary>
        /// The Night Bus's entrance as static boxes: its floor (top 0.66 m, underside 0.56 m) with its side at
        /// x = 0, and beside it the deployed ramp rising north at 22 degrees from the ground to the floor's top.
        /// </summary>
        static (HeistWorld World, Map Map, HeistMotor Motor) BusSide(FPVector3 spawn)
        {
            // The ramp is 0.45 m wide (x -0.45 to 0) and 0.06 m thick, with half length 0.7846,
            // and is tilted about X by -22.48 degrees.
            var ramp = Box(-0.225, 0.33, 0, 0.225, 0.03, 0.7846);
            ramp.Rotation = FPQuaternion.Euler(Meters(-22.48), 0, 0);
            // The floor box's centre at y = 0.608 with half height 0.05 gives an underside of
            // 0.558 and a top of 0.658; it spans x 0 to 2.5 and z -3 to 3.
            var level = Level(Box(1.25, 0.608, 0, 1.25, 0.05, 3), ramp);
            level.World.Spawns[0] = spawn;
            return level;
        }

        [Fact]
        public void JumpBesideTheBusFloorsEdgeRisesOntoIt()
        {
            // On the ramp about 0.22 m below the floor's top, pressing against its edge.
            var (world, map, _) = BusSide(Vector(-0.24, 0.45, 0));
            using var session = Solo(world, map);
            // Pushes toward +X, against the floor's edge, with Jump held on frames 20 to 29.
            session.Input = (slot, frame) => new Input { Move = new FPVector2(1, 0), Jump = frame >= 20 && frame < 30 };
            var top = 0f;
            for (var tick = 0; tick < 90; tick++)
            {
                session.Tick();
                top = Math.Max(top, session.Position.Y.AsFloat);
            }
            // A peak above 1 m means a real jump rather than a step up; the raccoon must end on
            // the floor, past x = 0, about 0.66 m high.
            Assert.True(top > 1f, $"top {top}");
            Assert.True(session.Position.X > 0, $"raccoon at {session.Position}");
            Assert.InRange(session.Position.Y.AsFloat, 0.64f, 0.68f);
        }

        [Fact]
        public void ClimbsTheBusRampFromUnderTheFloorsEdgeAtItsFoot()
        {
            // Close beside the bus side, so climbing brings the head against the floor's underside edge.
            var (world, map, _) = BusSide(Vector(-0.21, 0, -0.9));
            using var session = Solo(world, map);
            session.Input = (slot, frame) => Forward();
            session.Tick(60);
            // Walking +Z for 60 ticks must lift the raccoon above 0.4 m despite the floor's
            // underside overhead.
            Assert.True(session.Position.Y > Meters(0.4), $"raccoon at {session.Position}");
        }

        [Fact]
        public void JumpBufferTakesAPressJustBeforeLanding()
        {
            var (world, map, _) = Level();
            world.Spawns[0] = Vector(0, 1.5, 0);
            // Spawned 1.5 m above the floor with no input, the raccoon falls; this run only finds
            // the frame on which it first lands.
            var landing = Run(world, map, _ => default, 60, out _);
            Assert.True(landing > 0);

            // A press 5 frames before landing must produce a jump, while one 20 frames before must
            // not; the exact buffer length between those is not checked.
            Run(world, map, frame => new Input { Jump = frame == landing - 5 }, 90, out var buffered);
            Assert.Equal(1, buffered.JumpSequence);
            Run(world, map, frame => new Input { Jump = frame == landing - 20 }, 90, out var early);
            Assert.Equal(0, early.JumpSequence);
        }

        [Fact]
        public void CoyoteTimeTakesAPressJustAfterWalkingOffALedge()
        {
            // A 3 m platform ending at z = 1; walking +Z leaves it.
            var (world, map, _) = Level(Box(0, 1.5, -4, 3, 1.5, 5));
            world.Spawns[0] = Vector(0, 3, 0);
            int LeftTheLedge(Func<int, Input> input, out HeistRaccoon motor)
            {
                using var session = Solo(world, map);
                session.Input = (slot, frame) => input(frame);
                var left = -1;
                for (var tick = 0; tick < 120; tick++)
                {
                    session.Tick();
                    // Frames up to 30 are ignored so that settling after the spawn does not count
                    // as leaving the ledge.
                    if (session.Frame.Number > 30 && left < 0 && !session.Frame.Get<KCC>(session.Raccoon).Data.IsGrounded) left = session.Frame.Number;
                }
                motor = session.Motor;
                return left;
            }
            var off = LeftTheLedge(frame => Forward(), out _);
            Assert.True(off > 0);

            // A press 3 frames after leaving must jump; one 12 frames after must not.
            LeftTheLedge(frame => Forward(jump: frame == off + 3), out var coyote);
            Assert.Equal(1, coyote.JumpSequence);
            LeftTheLedge(frame => Forward(jump: frame == off + 12), out var late);
            Assert.Equal(0, late.JumpSequence);
        }

        [Fact]
        public void JumpAssistClimbsOntoALedgeAhead()
        {
            // A 0.6 m ledge whose face is 1 m ahead of the spawn.
            var (world, map, motor) = Level(Box(0, 0.3, 3, 3, 0.3, 2));
            motor.EnableJumpAssist = true;
            using var session = Solo(world, map);
            // The raccoon stands still for 20 frames, then walks forward with Jump held on frames
            // 20 to 29; it must end on top of the ledge, about 0.6 m up.
            session.Input = (slot, frame) => frame < 20 ? default : Forward(jump: frame >= 20 && frame < 30);
            var planned = false;
            for (var tick = 0; tick < 150; tick++)
            {
                session.Tick();
                planned |= session.Motor.Assisting;
            }
            Assert.True(planned);
            Assert.InRange(session.Position.Y.AsFloat, 0.58f, 0.63f);
            Assert.True(session.Position.Z > 1);

            // A stick held at 0.8 plans the arc that a full one does.
            using var standing = Solo(world, map);
            standing.Tick(20);
            HeistRaccoon full = standing.Motor, partial = full;
            // Both copies start equal and differ only in the length of the direction, so equal
            // AssistEnd values show that stick strength does not change the plan's end.
            Assert.True(HeistJumpAssist.TryPlan(KCCContext.Get(standing.Frame, standing.Raccoon), &full, FPVector3.Forward, motor.Gravity));
            Assert.True(HeistJumpAssist.TryPlan(KCCContext.Get(standing.Frame, standing.Raccoon), &partial, FPVector3.Forward * Meters(0.8), motor.Gravity));
            Assert.Equal(full.AssistEnd, partial.AssistEnd);
        }

        [Fact]
        public void AnimationDrivenMovementPlaysStartStopAndPivot()
        {
            var (world, map, _) = Level();
            // All eight clips are this one clip: travel sampled at 0, 0.2 and 0.4 m over 0.31 s,
            // with a reference speed of 1.4.
            var clip = new HeistMotionClip { Travel = new FP[] { 0, Meters(0.2), Meters(0.4) }, Duration = Meters(0.31), ReferenceSpeed = Meters(1.4) };
            world.Locomotion = new HeistLocomotionData { Clips = Enumerable.Repeat(clip, 8).ToArray(), WalkStride = 1, RunStride = 2, MaximumStep = Meters(0.2) };
            using var session = Solo(world, map, animationDriven: true);
            // Forward, stop, then reverse.
            session.Input = (slot, frame) => frame < 60 ? Forward() : frame < 120 ? default : new Input { Move = new FPVector2(0, -1) };
            var motions = new System.Collections.Generic.HashSet<int>();
            for (var tick = 0; tick < 200; tick++)
            {
                session.Tick();
                // Every Motion value seen over 200 ticks is collected, so each of Start, Stop and
                // Pivot only has to occur once.
                motions.Add(session.Motor.Motion);
            }
            Assert.Contains(HeistLocomotion.Start, motions);
            Assert.Contains(HeistLocomotion.Stop, motions);
            Assert.Contains(HeistLocomotion.Pivot, motions);

            // Clips without a maximum step are not used: the raccoon walks on ordinary steering.
            world.Locomotion.MaximumStep = 0;
            using var unstepped = Solo(world, map, animationDriven: true);
            unstepped.Input = (slot, frame) => Forward();
            unstepped.Tick(60);
            // With no maximum step the raccoon must still move more than 1 m in 60 ticks while
            // staying in Cruise.
            Assert.Equal(HeistLocomotion.Cruise, unstepped.Motor.Motion);
            Assert.True(unstepped.Position.Z > 1);
        }
    }
}
