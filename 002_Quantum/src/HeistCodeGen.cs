/*
 * Gives the simulation its game-specific types. The enums name buttons, carry modes, motion ids
 * and content kinds, and the partial config classes carry per-session switches into the frame.
 * Frame.SetPlayerInput writes each tick's input into the globals' input slots, which
 * GetPlayerInput reads back. The serializers then write those slots together with the rest of the
 * globals. SystemSetup gives the runner its systems in the order they run.
 */
using Photon.Deterministic;

namespace Quantum
{
    // The game's code-generated parts: enums, config and player fields, input access,
    // serializers and the system list.
    public enum InputButtons
    {
        Sprint,
        Sneak,
        Jump,
        Interact,
        Handbrake,
        ToggleWindows,
        PreviousVehicle,
        NextVehicle
    }

    public enum HeistCarryMode
    {
        Mouth,
        Box,
        Overhead,
        TwoPaws
    }

    /// <summary>The locomotion motion ids, as HeistLocomotion numbers them.</summary>
    public enum HeistMotion : byte
    {
        /// <summary>
        /// Without explicit values, Cruise is 0, Start 1, Stop 2 and Pivot 3, so reordering these
        /// members renumbers every stored motion id.
        /// </summary>
        Cruise,
        Start,
        Stop,
        Pivot
    }

    public enum HeistContentKind
    {
        QuantumPrototype,
        Scenery
    }

    public enum HeistContentCategory
    {
        Loot,
        Vehicle,
        Prop
    }

    public partial class RuntimeConfig
    {
        /// <summary>
        /// HeistSession.Connect fills both fields. HeistMotor.Clips looks up this world's
        /// Locomotion only when AnimationDrivenMovement is true, and falls back to plain steering
        /// otherwise.
        /// </summary>
        public AssetRef<HeistWorld> HeistWorld;
        public bool AnimationDrivenMovement;
    }

    public partial class RuntimePlayer
    {
        /// <summary>
        /// HeistSession.Connect adds player 0 with this flag copied from its own CleanRaccoonSkin
        /// setting.
        /// </summary>
        public bool CleanRaccoonSkin;
    }

    public unsafe partial class Frame
    {
        /// <summary>
        /// The pointer goes straight into the frame's globals, indexed by the player number, so
        /// writing through it changes simulation state in place.
        /// </summary>
        public Input* GetPlayerInput(PlayerRef player) => Global->input.GetPointer((int)player);

        /// <summary>Buttons keep their previous tick's state, so WasPressed is worked out here.</summary>
        internal void SetPlayerInput(PlayerRef player, Input input)
        {
            var i = GetPlayerInput(player);
            // Move, Drive and the two aim vectors replace the stored values outright; only the
            // button fields below are merged through Update.
            i->Move = input.Move;
            i->Sprint = i->Sprint.Update(input.Sprint);
            i->Sneak = i->Sneak.Update(input.Sneak);
            i->Jump = i->Jump.Update(input.Jump);
            i->Drive = input.Drive;
            i->Interact = i->Interact.Update(input.Interact);
            i->Handbrake = i->Handbrake.Update(input.Handbrake);
            i->ToggleWindows = i->ToggleWindows.Update(input.ToggleWindows);
            i->PreviousVehicle = i->PreviousVehicle.Update(input.PreviousVehicle);
            i->NextVehicle = i->NextVehicle.Update(input.NextVehicle);
            i->AimOrigin = input.AimOrigin;
            i->AimDirection = input.AimDirection;
        }
    }

    public unsafe partial struct Input
    {
        private static void SerializeCodeGen(void* ptr, FrameSerializer serializer)
        {
            var p = (Input*)ptr;
            // Fields are written and read in exactly this sequence, so adding, removing or
            // reordering a line here changes the serialized layout of Input.
            serializer.Serialize(&p->Move);
            serializer.Serialize(&p->Sprint);
            serializer.Serialize(&p->Sneak);
            serializer.Serialize(&p->Jump);
            serializer.Serialize(&p->Drive);
            serializer.Serialize(&p->Interact);
            serializer.Serialize(&p->Handbrake);
            serializer.Serialize(&p->ToggleWindows);
            serializer.Serialize(&p->PreviousVehicle);
            serializer.Serialize(&p->NextVehicle);
            serializer.Serialize(&p->AimOrigin);
            serializer.Serialize(&p->AimDirection);
        }
    }

    public unsafe partial struct _globals_
    {
        private static void SerializeCodeGen(void* ptr, FrameSerializer serializer)
        {
            var p = (_globals_*)ptr;
            serializer.Serialize(&p->Map);
            serializer.Serialize(&p->DeltaTime);
            serializer.Serialize(&p->NavMeshRegions);
            serializer.Serialize(&p->PhysicsState2D);
            serializer.Serialize(&p->PhysicsState3D);
            serializer.Serialize(&p->RngSession);
            serializer.Serialize(&p->FrameMetaData);
            serializer.Serialize(&p->Systems);
            serializer.Serialize(&p->PhysicsSettings);
            serializer.Serialize(&p->PlayerConnectedCount);
            // Every slot up to Input.MaxCount is serialized whether or not a player occupies it,
            // so the layout does not depend on who is connected.
            for (var i = 0; i < Input.MaxCount; i++) Input.Serialize(p->input.GetPointer(i), serializer);
            serializer.Serialize(&p->PlayerLastConnectionState);
        }
    }

    /// <summary>
    /// CreateSystems builds a new array on every call, so each runner gets its own system instances
    /// rather than sharing them.
    /// </summary>
    public static class SystemSetup
    {
        /// <summary>
        /// Interactions run before vehicles (which call into them), vehicles before seats, and the
        /// character and physics steps before the systems that read where raccoons and items moved.
        /// </summary>
        public static SystemBase[] CreateSystems(RuntimeConfig runtimeConfig, SimulationConfig simulationConfig) => new SystemBase[]
        {
            new HeistInteractions(),
            new HeistVehicles(),
            new HeistVehicleSeats(),
            new KCCSystem(),
            new HeistLooseItems(),
            new PhysicsSystem3D(),
            new HeistCarriedItems(),
            new HeistDoors(),
            new HeistSecurity(),
            new HeistLifecycle()
        };
    }
}
