// Stand-in for the simulation engine's platform layer: native memory, task runners, replay input and small value types.
namespace Photon.Deterministic
{
    using System;
    using System.Numerics;
    using System.Runtime.InteropServices;

    public static unsafe class Native
    {
        /// <summary>
        /// Starts out as a working instance because bitsets clear themselves through Utils before
        /// any session has run its one-time setup; the setup may still replace it.
        /// </summary>
        public static Utility Utils = OperatingSystem.IsWindows() ? new MSVCRTUtility() : new LIBCUtility();

        public abstract class Utility
        {
            public void Clear(void* ptr, int count)
            {
                NativeMemory.Clear(ptr, (nuint)count);
            }
        }

        // NativeMemory already goes to the C runtime of the host, so the two flavours share the
        // base implementation and only keep their names for the callers that pick one by OS.
        public sealed class LIBCUtility : Utility
        {
        }

        public sealed class MSVCRTUtility : Utility
        {
        }

        public abstract class Allocator
        {
            public void* Alloc(int count)
            {
                return NativeMemory.Alloc((nuint)count);
            }

            public void Free(void* ptr)
            {
                NativeMemory.Free(ptr);
            }
        }

        public sealed class LIBCAllocator : Allocator
        {
        }

        public sealed class MSVCRTAllocator : Allocator
        {
        }
    }

    public static class Maths
    {
        public static int CountSetBits(ulong value)
        {
            return BitOperations.PopCount(value);
        }
    }

    public class DeterministicPlatformInfo
    {
        public enum Architectures
        {
            Bit32,
            Bit64,
        }

        public enum RuntimeHosts
        {
            Bit32,
            Bit64,
        }

        public enum Runtimes
        {
            DotNet,
            Mono,
            IL2CPP,
        }

        public enum Platforms
        {
            Windows,
            OSX,
            Linux,
            Android,
            IOS,
        }

        public Native.Allocator Allocator;
        public Architectures Architecture;
        public RuntimeHosts RuntimeHost;
        public Runtimes Runtime;
        public Platforms Platform;
        public IDeterministicPlatformTaskRunner TaskRunner;
    }

    public interface IDeterministicPlatformTaskRunner : IDisposable
    {
        void Schedule(Action[] delegates);
        void WaitForComplete();
        bool PollForComplete();
    }

    /// <summary>
    /// The network side of a session. Nothing in the simulation talks to it directly.
    /// </summary>
    public interface ICommunicator
    {
        /// <summary>The seat the room gave this machine's player, or null outside a room.</summary>
        Quantum.PlayerRef? LocalPlayer { get; }
    }

    /// <summary>
    /// Supplies the inputs of a session that plays back recorded frames.
    /// </summary>
    public interface IDeterministicReplayProvider
    {
        bool CanSimulate(int frame);
        DeterministicFrameInputTemp GetInput(int frame, int player);
        void AddRpc(int player, byte[] data, bool command);
        QTuple<byte[], bool> GetRpc(int frame, int player);
    }

    /// <summary>
    /// A replay provider that hands out each frame's input as one block of bytes: BeginReadFrame
    /// gives its length and CompleteReadFrame fills the caller's buffer.
    /// </summary>
    public interface IDeterministicStreamReplayInputProvider : IDeterministicReplayProvider
    {
        int MaxFrame { get; }
        void Reset();
        int BeginReadFrame(int frame);
        void CompleteReadFrame(int frame, int length, ref byte[] data);
    }

    [Flags]
    public enum DeterministicInputFlags : byte
    {
        None = 0,
        Repeatable = 1 << 0,
        PlayerNotPresent = 1 << 1,
        Command = 1 << 2,
    }

    /// <summary>
    /// One player's input for one frame. Data may be longer than the input, so DataLength says how
    /// many of its bytes count.
    /// </summary>
    public struct DeterministicFrameInputTemp
    {
        public int Frame;
        public int PlayerSlot;
        public byte[] Data;
        public int DataLength;
        public DeterministicInputFlags Flags;
    }

    public enum DeterministicFrameSerializeMode
    {
        Serialize,
        Blit,
    }

    public struct QTuple<T0, T1>
    {
        public T0 Item0;
        public T1 Item1;

        public QTuple(T0 item0, T1 item1)
        {
            Item0 = item0;
            Item1 = item1;
        }
    }

    public static class QTuple
    {
        public static QTuple<T0, T1> Create<T0, T1>(T0 item0, T1 item1)
        {
            return new QTuple<T0, T1>(item0, item1);
        }
    }
}

namespace Quantum
{
    using System;

    /// <summary>
    /// Names one raised event: the frame it was raised in and its number within that frame.
    /// </summary>
    public struct EventKey : IEquatable<EventKey>
    {
        public int Frame;
        public int Id;

        public bool Equals(EventKey other) => Frame == other.Frame && Id == other.Id;
        public override bool Equals(object obj) => obj is EventKey other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(Frame, Id);
        public override string ToString() => $"{Frame}:{Id}";
    }
}
