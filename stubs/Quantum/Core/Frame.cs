// Stand-in for the simulation engine's frame: entities and their components in unmanaged memory.
namespace Photon.Deterministic
{
    public abstract class DeterministicFrame
    {
        public int Number;
    }
}

namespace Quantum.Core
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text;
    using Photon.Deterministic;

    /// <summary>Gives each component type a small id, in order of first use.</summary>
    internal static class ComponentTypes
    {
        public static readonly List<Type> Types = new List<Type>();
        public static readonly List<int> Sizes = new List<int>();

        public static int Register(Type type, int size)
        {
            lock (Types)
            {
                Types.Add(type);
                Sizes.Add(size);
                return Types.Count - 1;
            }
        }

        public static int IdOf(Type type)
        {
            lock (Types) return Types.IndexOf(type);
        }
    }

    internal static unsafe class ComponentType<T> where T : unmanaged, IComponent
    {
        public static readonly int Id = ComponentTypes.Register(typeof(T), sizeof(T));
    }

    /// <summary>
    /// One component type's storage: blocks of slots that are never moved, so a pointer to a
    /// component stays valid until its entity is destroyed.
    /// </summary>
    internal sealed unsafe class ComponentStore
    {
        public const int BlockSize = 64;
        public readonly int Size;
        public byte*[] Blocks = new byte*[0];
        public ulong[] Present = Array.Empty<ulong>();

        public ComponentStore(int size) => Size = size;

        public bool Has(int index) => index / 64 < Present.Length && (Present[index / 64] & 1UL << index % 64) != 0;

        public byte* Slot(int index)
        {
            var block = index / BlockSize;
            if (block >= Blocks.Length)
            {
                var blocks = new byte*[block + 1];
                Array.Copy(Blocks, blocks, Blocks.Length);
                Blocks = blocks;
                Array.Resize(ref Present, (block + 1) * BlockSize / 64);
            }
            if (Blocks[block] == null) Blocks[block] = (byte*)NativeMemory.AllocZeroed((nuint)(BlockSize * Size));
            return Blocks[block] + index % BlockSize * Size;
        }

        public void SetPresent(int index, bool present)
        {
            Slot(index);
            if (present) Present[index / 64] |= 1UL << index % 64;
            else
            {
                Present[index / 64] &= ~(1UL << index % 64);
                new Span<byte>(Slot(index), Size).Clear();
            }
        }

        public void CopyFrom(ComponentStore source)
        {
            for (var block = 0; block < source.Blocks.Length; block++)
                if (source.Blocks[block] != null) Buffer.MemoryCopy(source.Blocks[block], Slot(block * BlockSize), BlockSize * Size, BlockSize * Size);
            for (var block = source.Blocks.Length; block < Blocks.Length; block++)
                if (Blocks[block] != null) new Span<byte>(Blocks[block], BlockSize * Size).Clear();
            Array.Clear(Present);
            Array.Copy(source.Present, Present, source.Present.Length);
        }

        public void Free()
        {
            foreach (var block in Blocks) NativeMemory.Free(block);
            Blocks = new byte*[0];
        }
    }

    public abstract unsafe partial class FrameBase : DeterministicFrame, IDisposable
    {
        private int[] versions = new int[ComponentStore.BlockSize];
        private bool[] alive = new bool[ComponentStore.BlockSize];
        private int count;
        private readonly Stack<int> free = new Stack<int>();
        private ComponentStore[] stores = Array.Empty<ComponentStore>();

        protected FrameBase()
        {
            Global = (_globals_*)NativeMemory.AllocZeroed((nuint)sizeof(_globals_));
        }

        ~FrameBase() => Dispose();

        /// <summary>The frame's globals, in unmanaged memory like its components.</summary>
        public _globals_* Global { get; private set; }

        public FP DeltaTime => Global->DeltaTime;

        public FrameBaseUnsafe Unsafe => new FrameBaseUnsafe(this);

        public int EntityCount
        {
            get
            {
                var result = 0;
                for (var i = 0; i < count; i++) if (alive[i]) result++;
                return result;
            }
        }

        public EntityRef Create()
        {
            var index = free.Count > 0 ? free.Pop() : count++;
            if (index >= versions.Length)
            {
                Array.Resize(ref versions, versions.Length * 2);
                Array.Resize(ref alive, alive.Length * 2);
            }
            alive[index] = true;
            return new EntityRef { Index = index, Version = ++versions[index] };
        }

        public EntityRef Create(AssetRef<EntityPrototype> prototype)
        {
            var asset = FindAsset(prototype) ?? throw new InvalidOperationException($"Entity prototype {prototype.Id} not found");
            var entity = Create();
            asset.Materialize(this, entity);
            return entity;
        }

        public bool Exists(EntityRef entity) =>
            entity.IsValid && entity.Index < count && alive[entity.Index] && versions[entity.Index] == entity.Version;

        public bool Destroy(EntityRef entity)
        {
            if (!Exists(entity)) return false;
            foreach (var store in stores) if (store != null && store.Has(entity.Index)) store.SetPresent(entity.Index, false);
            alive[entity.Index] = false;
            versions[entity.Index]++;
            free.Push(entity.Index);
            return true;
        }

        private ComponentStore Store<T>() where T : unmanaged, IComponent
        {
            var id = ComponentType<T>.Id;
            if (id >= stores.Length) Array.Resize(ref stores, ComponentTypes.Types.Count);
            return stores[id] ??= new ComponentStore(sizeof(T));
        }

        private bool Has(int id, int index) => id < stores.Length && stores[id] != null && stores[id].Has(index);

        public bool Has<T>(EntityRef entity) where T : unmanaged, IComponent =>
            Exists(entity) && Has(ComponentType<T>.Id, entity.Index);

        public T Get<T>(EntityRef entity) where T : unmanaged, IComponent =>
            TryGet<T>(entity, out var value) ? value : throw new InvalidOperationException($"{entity} has no {typeof(T).Name}");

        public bool TryGet<T>(EntityRef entity, out T value) where T : unmanaged, IComponent
        {
            var found = Unsafe.TryGetPointer<T>(entity, out var pointer);
            value = found ? *pointer : default;
            return found;
        }

        public SetResult Set<T>(EntityRef entity, T value) where T : unmanaged, IComponent
        {
            if (!Exists(entity)) return SetResult.Invalid;
            var store = Store<T>();
            var added = !store.Has(entity.Index);
            *(T*)store.Slot(entity.Index) = value;
            store.SetPresent(entity.Index, true);
            return added ? SetResult.ComponentAdded : SetResult.ComponentUpdated;
        }

        /// <summary>Unlike Set, leaves a component that is already there as it is.</summary>
        public AddResult Add<T>(EntityRef entity, T value) where T : unmanaged, IComponent
        {
            if (!Exists(entity)) return AddResult.EntityDoesNotExist;
            if (Has<T>(entity)) return AddResult.ComponentAlreadyExists;
            Set(entity, value);
            return AddResult.ComponentAdded;
        }

        public bool Remove<T>(EntityRef entity) where T : unmanaged, IComponent
        {
            if (!Has<T>(entity)) return false;
            Store<T>().SetPresent(entity.Index, false);
            return true;
        }

        public T FindAsset<T>(AssetRef<T> reference) where T : AssetObject => AssetDB.Find(reference.Id) as T;

        public AssetObject FindAsset(AssetRef reference) => AssetDB.Find(reference.Id);

        public ComponentFilter<T0> Filter<T0>()
            where T0 : unmanaged, IComponent => new ComponentFilter<T0>(this);

        public ComponentFilter<T0, T1> Filter<T0, T1>()
            where T0 : unmanaged, IComponent where T1 : unmanaged, IComponent => new ComponentFilter<T0, T1>(this);

        public ComponentFilter<T0, T1, T2> Filter<T0, T1, T2>()
            where T0 : unmanaged, IComponent where T1 : unmanaged, IComponent where T2 : unmanaged, IComponent =>
            new ComponentFilter<T0, T1, T2>(this);

        public ComponentFilter<T0, T1, T2, T3> Filter<T0, T1, T2, T3>()
            where T0 : unmanaged, IComponent where T1 : unmanaged, IComponent where T2 : unmanaged, IComponent
            where T3 : unmanaged, IComponent =>
            new ComponentFilter<T0, T1, T2, T3>(this);

        /// <summary>Moves index to the next live entity holding every listed component type.</summary>
        internal bool Next(ref int index, int id0, int id1, int id2, int id3, out EntityRef entity)
        {
            while (index < count)
            {
                var i = index++;
                if (!alive[i] || !Has(id0, i) || id1 >= 0 && !Has(id1, i) || id2 >= 0 && !Has(id2, i) || id3 >= 0 && !Has(id3, i)) continue;
                entity = new EntityRef { Index = i, Version = versions[i] };
                return true;
            }
            entity = default;
            return false;
        }

        internal T* Pointer<T>(EntityRef entity) where T : unmanaged, IComponent => (T*)Store<T>().Slot(entity.Index);

        /// <summary>Makes this frame an exact copy of source, leaving source's memory its own.</summary>
        public virtual void CopyFrom(FrameBase source)
        {
            Number = source.Number;
            count = source.count;
            versions = (int[])source.versions.Clone();
            alive = (bool[])source.alive.Clone();
            free.Clear();
            foreach (var index in source.free.Reverse()) free.Push(index);
            if (stores.Length < source.stores.Length) Array.Resize(ref stores, source.stores.Length);
            for (var id = 0; id < stores.Length; id++)
            {
                var from = id < source.stores.Length ? source.stores[id] : null;
                if (from == null) { if (stores[id] != null) Array.Clear(stores[id].Present); continue; }
                (stores[id] ??= new ComponentStore(from.Size)).CopyFrom(from);
            }
            Buffer.MemoryCopy(source.Global, Global, sizeof(_globals_), sizeof(_globals_));
        }

        /// <summary>FNV-1a over the globals, the entity table and every component, in type-name order.</summary>
        public ulong CalculateChecksum()
        {
            var hash = 14695981039346656037UL;
            void Mix(byte* data, int length)
            {
                for (var i = 0; i < length; i++) hash = (hash ^ data[i]) * 1099511628211UL;
            }
            var number = Number;
            Mix((byte*)&number, sizeof(int));
            Mix((byte*)Global, sizeof(_globals_));
            for (var i = 0; i < count; i++)
            {
                var state = alive[i] ? versions[i] : -versions[i];
                Mix((byte*)&state, sizeof(int));
            }
            foreach (var id in StoreOrder())
                for (var i = 0; i < count; i++)
                    if (stores[id].Has(i)) Mix(stores[id].Slot(i), stores[id].Size);
            return hash;
        }

        private IEnumerable<int> StoreOrder() =>
            Enumerable.Range(0, stores.Length).Where(id => stores[id] != null).OrderBy(id => ComponentTypes.Types[id].FullName, StringComparer.Ordinal);

        /// <summary>
        /// The mode argument is ignored in this stub, so every mode writes the same layout. In
        /// Quantum the mode chooses how the frame is written.
        /// </summary>
        public byte[] Serialize(DeterministicFrameSerializeMode mode)
        {
            using var stream = new MemoryStream();
            using var writer = new BinaryWriter(stream);
            writer.Write(Number);
            writer.Write(count);
            for (var i = 0; i < count; i++) { writer.Write(versions[i]); writer.Write(alive[i]); }
            writer.Write(free.Count);
            foreach (var index in free.Reverse()) writer.Write(index);
            writer.Write(new ReadOnlySpan<byte>(Global, sizeof(_globals_)));
            var order = StoreOrder().ToArray();
            writer.Write(order.Length);
            foreach (var id in order)
            {
                writer.Write(ComponentTypes.Types[id].AssemblyQualifiedName);
                for (var i = 0; i < count; i++)
                {
                    writer.Write(stores[id].Has(i));
                    if (stores[id].Has(i)) writer.Write(new ReadOnlySpan<byte>(stores[id].Slot(i), stores[id].Size));
                }
            }
            return stream.ToArray();
        }

        public void Deserialize(byte[] data)
        {
            using var reader = new BinaryReader(new MemoryStream(data));
            Number = reader.ReadInt32();
            count = reader.ReadInt32();
            versions = new int[Math.Max(ComponentStore.BlockSize, count)];
            alive = new bool[versions.Length];
            for (var i = 0; i < count; i++) { versions[i] = reader.ReadInt32(); alive[i] = reader.ReadBoolean(); }
            free.Clear();
            for (var i = reader.ReadInt32(); i > 0; i--) free.Push(reader.ReadInt32());
            reader.Read(new Span<byte>(Global, sizeof(_globals_)));
            foreach (var store in stores) if (store != null) Array.Clear(store.Present);
            for (var n = reader.ReadInt32(); n > 0; n--)
            {
                var type = Type.GetType(reader.ReadString(), true);
                var id = ComponentTypes.IdOf(type);
                if (id < 0) id = ComponentTypes.Register(type, Marshal.SizeOf(type));
                if (id >= stores.Length) Array.Resize(ref stores, ComponentTypes.Types.Count);
                var store = stores[id] ??= new ComponentStore(ComponentTypes.Sizes[id]);
                for (var i = 0; i < count; i++)
                {
                    if (!reader.ReadBoolean()) continue;
                    reader.Read(new Span<byte>(store.Slot(i), store.Size));
                    store.SetPresent(i, true);
                }
            }
        }

        /// <summary>A readable listing of every entity and the fields of its components.</summary>
        public string DumpFrame(int flags)
        {
            // The flags are ignored in this stub, so every dump lists all live entities and all
            // their components. In Quantum the flags choose what the dump leaves out.
            var text = new StringBuilder();
            text.AppendLine($"# FRAME {Number}");
            for (var i = 0; i < count; i++)
            {
                if (!alive[i]) continue;
                text.AppendLine($"E.{i:D5}.{versions[i]}");
                foreach (var id in StoreOrder())
                {
                    if (!stores[id].Has(i)) continue;
                    var value = Marshal.PtrToStructure((IntPtr)stores[id].Slot(i), ComponentTypes.Types[id]);
                    var fields = value.GetType().GetFields().Where(f => !f.IsLiteral && !f.IsStatic).Select(f => $"{f.Name}={f.GetValue(value)}");
                    text.AppendLine($"  {ComponentTypes.Types[id].Name} {{ {string.Join(", ", fields)} }}");
                }
            }
            return text.ToString();
        }

        public void Dispose()
        {
            foreach (var store in stores) store?.Free();
            stores = Array.Empty<ComponentStore>();
            if (Global != null) NativeMemory.Free(Global);
            Global = null;
            GC.SuppressFinalize(this);
        }

        public readonly struct FrameBaseUnsafe
        {
            private readonly FrameBase frame;

            public FrameBaseUnsafe(FrameBase frame) => this.frame = frame;

            public T* GetPointer<T>(EntityRef entity) where T : unmanaged, IComponent =>
                TryGetPointer<T>(entity, out var pointer) ? pointer : throw new InvalidOperationException($"{entity} has no {typeof(T).Name}");

            public bool TryGetPointer<T>(EntityRef entity, out T* pointer) where T : unmanaged, IComponent
            {
                pointer = frame.Has<T>(entity) ? frame.Pointer<T>(entity) : null;
                return pointer != null;
            }
        }
    }

    public unsafe struct ComponentFilter<T0> where T0 : unmanaged, IComponent
    {
        private readonly FrameBase frame;
        private int index;

        public ComponentFilter(FrameBase frame)
        {
            this.frame = frame;
            index = 0;
        }

        public bool NextUnsafe(out EntityRef entity, out T0* c0)
        {
            var found = frame.Next(ref index, ComponentType<T0>.Id, -1, -1, -1, out entity);
            c0 = found ? frame.Pointer<T0>(entity) : null;
            return found;
        }

        public bool Next(out EntityRef entity, out T0 c0)
        {
            var found = NextUnsafe(out entity, out var p0);
            c0 = found ? *p0 : default;
            return found;
        }
    }

    public unsafe struct ComponentFilter<T0, T1> where T0 : unmanaged, IComponent where T1 : unmanaged, IComponent
    {
        private readonly FrameBase frame;
        private int index;

        public ComponentFilter(FrameBase frame)
        {
            this.frame = frame;
            index = 0;
        }

        public bool NextUnsafe(out EntityRef entity, out T0* c0, out T1* c1)
        {
            var found = frame.Next(ref index, ComponentType<T0>.Id, ComponentType<T1>.Id, -1, -1, out entity);
            c0 = found ? frame.Pointer<T0>(entity) : null;
            c1 = found ? frame.Pointer<T1>(entity) : null;
            return found;
        }

        public bool Next(out EntityRef entity, out T0 c0, out T1 c1)
        {
            var found = NextUnsafe(out entity, out var p0, out var p1);
            c0 = found ? *p0 : default;
            c1 = found ? *p1 : default;
            return found;
        }
    }

    public unsafe struct ComponentFilter<T0, T1, T2> where T0 : unmanaged, IComponent where T1 : unmanaged, IComponent
        where T2 : unmanaged, IComponent
    {
        private readonly FrameBase frame;
        private int index;

        public ComponentFilter(FrameBase frame)
        {
            this.frame = frame;
            index = 0;
        }

        public bool NextUnsafe(out EntityRef entity, out T0* c0, out T1* c1, out T2* c2)
        {
            var found = frame.Next(ref index, ComponentType<T0>.Id, ComponentType<T1>.Id, ComponentType<T2>.Id, -1, out entity);
            c0 = found ? frame.Pointer<T0>(entity) : null;
            c1 = found ? frame.Pointer<T1>(entity) : null;
            c2 = found ? frame.Pointer<T2>(entity) : null;
            return found;
        }

        public bool Next(out EntityRef entity, out T0 c0, out T1 c1, out T2 c2)
        {
            var found = NextUnsafe(out entity, out var p0, out var p1, out var p2);
            c0 = found ? *p0 : default;
            c1 = found ? *p1 : default;
            c2 = found ? *p2 : default;
            return found;
        }
    }

    public unsafe struct ComponentFilter<T0, T1, T2, T3> where T0 : unmanaged, IComponent where T1 : unmanaged, IComponent
        where T2 : unmanaged, IComponent where T3 : unmanaged, IComponent
    {
        private readonly FrameBase frame;
        private int index;

        public ComponentFilter(FrameBase frame)
        {
            this.frame = frame;
            index = 0;
        }

        public bool NextUnsafe(out EntityRef entity, out T0* c0, out T1* c1, out T2* c2, out T3* c3)
        {
            var found = frame.Next(ref index, ComponentType<T0>.Id, ComponentType<T1>.Id, ComponentType<T2>.Id, ComponentType<T3>.Id, out entity);
            c0 = found ? frame.Pointer<T0>(entity) : null;
            c1 = found ? frame.Pointer<T1>(entity) : null;
            c2 = found ? frame.Pointer<T2>(entity) : null;
            c3 = found ? frame.Pointer<T3>(entity) : null;
            return found;
        }

        public bool Next(out EntityRef entity, out T0 c0, out T1 c1, out T2 c2, out T3 c3)
        {
            var found = NextUnsafe(out entity, out var p0, out var p1, out var p2, out var p3);
            c0 = found ? *p0 : default;
            c1 = found ? *p1 : default;
            c2 = found ? *p2 : default;
            c3 = found ? *p3 : default;
            return found;
        }
    }
}
