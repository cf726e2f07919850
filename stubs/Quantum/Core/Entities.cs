// Stand-in for the simulation engine's entity, player, input-button and fixed-array value types.
namespace Quantum
{
    using System;
    using System.Runtime.InteropServices;
    using Photon.Deterministic;

    /// <summary>Marks an unmanaged struct that the frame stores per entity.</summary>
    public interface IComponent
    {
    }

    public enum SetResult
    {
        Invalid,
        ComponentUpdated,
        ComponentAdded
    }

    public enum AddResult
    {
        EntityDoesNotExist,
        ComponentAlreadyExists,
        ComponentAdded
    }

    /// <summary>Index and version; a destroyed entity's index comes back with a higher version.</summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct EntityRef : IEquatable<EntityRef>
    {
        public const int SIZE = 8;
        [FieldOffset(0)]
        public int Index;
        [FieldOffset(4)]
        public int Version;

        public static EntityRef None => default;
        public readonly bool IsValid => Version != 0;

        public static bool operator ==(EntityRef a, EntityRef b) => a.Index == b.Index && a.Version == b.Version;
        public static bool operator !=(EntityRef a, EntityRef b) => !(a == b);
        public bool Equals(EntityRef other) => this == other;
        public override bool Equals(object obj) => obj is EntityRef other && this == other;
        public override int GetHashCode() => unchecked(Index * 397 ^ Version);
        public override string ToString() => IsValid ? $"E.{Index:D5}.{Version}" : "None";
    }

    /// <summary>A player number, 0 to the session's player count - 1.</summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct PlayerRef : IEquatable<PlayerRef>
    {
        public const int SIZE = 4;
        [FieldOffset(0)]
        private int _index;

        public static implicit operator PlayerRef(int index) => new PlayerRef { _index = index };
        public static explicit operator int(PlayerRef player) => player._index;
        public static bool operator ==(PlayerRef a, PlayerRef b) => a._index == b._index;
        public static bool operator !=(PlayerRef a, PlayerRef b) => a._index != b._index;
        public bool Equals(PlayerRef other) => _index == other._index;
        public override bool Equals(object obj) => obj is PlayerRef other && Equals(other);
        public override int GetHashCode() => _index;
        public override string ToString() => $"[Player:{_index}]";
    }

    /// <summary>A 4-byte bool, so components keep a fixed layout.</summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct QBoolean : IEquatable<QBoolean>
    {
        public const int SIZE = 4;
        [FieldOffset(0)]
        private int _value;

        public static implicit operator QBoolean(bool value) => new QBoolean { _value = value ? 1 : 0 };
        public static implicit operator bool(QBoolean value) => value._value != 0;
        public bool Equals(QBoolean other) => _value == other._value;
        public override bool Equals(object obj) => obj is QBoolean other && Equals(other);
        public override int GetHashCode() => _value;
        public override string ToString() => (_value != 0).ToString();
    }

    /// <summary>An enum stored in one byte.</summary>
    public struct QEnum8<T> where T : unmanaged, Enum
    {
        private byte _value;

        public static unsafe implicit operator QEnum8<T>(T value) => new QEnum8<T> { _value = *(byte*)&value };
        public static unsafe implicit operator T(QEnum8<T> value)
        {
            T result = default;
            *(byte*)&result = value._value;
            return result;
        }
        public override int GetHashCode() => _value;
    }

    /// <summary>
    /// A button's state in one tick. Input sets only IsDown; the frame works out WasPressed and
    /// WasReleased against the previous tick in Update.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct Button
    {
        public const int SIZE = 12;
        [FieldOffset(0)]
        private int _isDown;
        [FieldOffset(4)]
        private int _wasPressed;
        [FieldOffset(8)]
        private int _wasReleased;

        public readonly bool IsDown => _isDown != 0;
        public readonly bool WasPressed => _wasPressed != 0;
        public readonly bool WasReleased => _wasReleased != 0;

        public static implicit operator Button(bool isDown) => new Button { _isDown = isDown ? 1 : 0 };

        /// <summary>This tick's state, given the state kept from the previous tick.</summary>
        public readonly Button Update(Button current)
        {
            return new Button
            {
                _isDown = current._isDown,
                _wasPressed = current.IsDown && !IsDown ? 1 : 0,
                _wasReleased = !current.IsDown && IsDown ? 1 : 0
            };
        }

        public override int GetHashCode() => _isDown | _wasPressed << 1 | _wasReleased << 2;
    }

    /// <summary>A view over an inline buffer of Length elements, Stride bytes apart.</summary>
    public unsafe struct FixedArray<T> where T : unmanaged
    {
        private readonly byte* _buffer;
        private readonly int _stride;

        public FixedArray(byte* buffer, int stride, int length)
        {
            _buffer = buffer;
            _stride = stride;
            Length = length;
        }

        public int Length { get; }

        public ref T this[int index] => ref *GetPointer(index);

        public T* GetPointer(int index)
        {
            if ((uint)index >= (uint)Length) throw new IndexOutOfRangeException($"Index {index} outside 0..{Length - 1}");
            return (T*)(_buffer + index * _stride);
        }
    }

    public static unsafe class HashCodeUtils
    {
        public static int GetArrayHashCode<T>(FixedArray<T> array) where T : unmanaged => GetArrayHashCode(ref array);

        public static int GetArrayHashCode<T>(ref FixedArray<T> array) where T : unmanaged
        {
            unchecked
            {
                var hash = 1;
                for (var i = 0; i < array.Length; i++) hash = hash * 31 + array.GetPointer(i)->GetHashCode();
                return hash;
            }
        }

        public static int GetArrayHashCode(ulong* values, int length)
        {
            unchecked
            {
                var hash = 1;
                for (var i = 0; i < length; i++) hash = hash * 31 + values[i].GetHashCode();
                return hash;
            }
        }
    }

    /// <summary>The view asset drawn for an entity.</summary>
    public struct View : IComponent
    {
        public AssetRef<EntityView> Current;
        public override int GetHashCode() => Current.GetHashCode();
    }
}

namespace Quantum.Inspector
{
}

namespace Quantum.Physics2D
{
}

namespace Quantum
{
    using System;
    using System.IO;

    /// <summary>Writes or reads a frame's structs field by field, as their generated code lists them.</summary>
    public unsafe class FrameSerializer
    {
        private readonly MemoryStream stream;

        public FrameSerializer() => stream = new MemoryStream();

        public FrameSerializer(byte[] data)
        {
            stream = new MemoryStream(data);
            Reading = true;
        }

        public bool Reading { get; }

        public void Serialize<T>(T* value) where T : unmanaged
        {
            var bytes = new Span<byte>(value, sizeof(T));
            if (Reading) stream.ReadExactly(bytes);
            else stream.Write(bytes);
        }

        public byte[] ToArray() => stream.ToArray();
    }
}
