// Stand-in for the simulation engine's assets, asset references and entity prototypes.
namespace Quantum
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using Photon.Deterministic;
    using Quantum.Core;

    [StructLayout(LayoutKind.Explicit)]
    public struct AssetGuid : IEquatable<AssetGuid>
    {
        [FieldOffset(0)]
        public long Value;

        public readonly bool IsValid => Value != 0;
        public bool Equals(AssetGuid other) => Value == other.Value;
        public override bool Equals(object obj) => obj is AssetGuid other && Equals(other);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString("X16");
    }

    /// <summary>
    /// Every asset the simulation can find. An asset gets its guid and is registered the first
    /// time a reference to it is made, so assets built in code need no baking step.
    /// </summary>
    public static class AssetDB
    {
        private static readonly Dictionary<AssetGuid, AssetObject> assets = new Dictionary<AssetGuid, AssetObject>();
        private static long lastGuid;

        public static AssetGuid Register(AssetObject asset)
        {
            lock (assets)
            {
                if (!asset.Guid.IsValid) asset.Guid = new AssetGuid { Value = ++lastGuid };
                assets[asset.Guid] = asset;
                return asset.Guid;
            }
        }

        public static AssetObject Find(AssetGuid guid)
        {
            lock (assets) return guid.IsValid && assets.TryGetValue(guid, out var asset) ? asset : null;
        }
    }

    [Serializable]
    public abstract class AssetObject
    {
        public AssetGuid Guid;
        public string Name;

        public override string ToString() => $"{GetType().Name} {Name} ({Guid})";
    }

    [StructLayout(LayoutKind.Explicit)]
    public struct AssetRef : IEquatable<AssetRef>
    {
        [FieldOffset(0)]
        public AssetGuid Id;

        public readonly bool IsValid => Id.IsValid;
        public static implicit operator AssetRef(AssetObject asset) => new AssetRef { Id = asset == null ? default : AssetDB.Register(asset) };
        public bool Equals(AssetRef other) => Id.Equals(other.Id);
        public override bool Equals(object obj) => obj is AssetRef other && Equals(other);
        public override int GetHashCode() => Id.GetHashCode();
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct AssetRef<T> : IEquatable<AssetRef<T>> where T : AssetObject
    {
        public AssetGuid Id;

        public readonly bool IsValid => Id.IsValid;
        public static implicit operator AssetRef<T>(T asset) => new AssetRef<T> { Id = asset == null ? default : AssetDB.Register(asset) };
        public static implicit operator AssetRef(AssetRef<T> reference) => new AssetRef { Id = reference.Id };
        public static explicit operator AssetRef<T>(AssetRef reference) => new AssetRef<T> { Id = reference.Id };
        public static bool operator ==(AssetRef<T> a, AssetRef<T> b) => a.Id.Equals(b.Id);
        public static bool operator !=(AssetRef<T> a, AssetRef<T> b) => !a.Id.Equals(b.Id);
        public bool Equals(AssetRef<T> other) => Id.Equals(other.Id);
        public override bool Equals(object obj) => obj is AssetRef<T> other && Equals(other);
        public override int GetHashCode() => Id.GetHashCode();
    }

    /// <summary>The view an entity is drawn with; the presentation side gives it its prefab.</summary>
    public partial class EntityView : AssetObject
    {
        public UnityEngine.GameObject Prefab;
    }

    /// <summary>The map a session plays on.</summary>
    public partial class Map : AssetObject
    {
    }

    public partial class SimulationConfig : AssetObject
    {
        public SimulationConfigChecksumErrorDumpOptions ChecksumErrorDumpOptions;
        public FPVector3 Gravity = new FPVector3(0, -(FP)981 / 100, 0);
    }

    /// <summary>A list of component prototypes that Frame.Create materializes onto a new entity.</summary>
    public class EntityPrototype : AssetObject
    {
        public ComponentPrototype[] Components = Array.Empty<ComponentPrototype>();

        public void Materialize(FrameBase frame, EntityRef entity)
        {
            var context = new PrototypeMaterializationContext(entity);
            foreach (var component in Components) component.AddToEntity(frame, entity, in context);
        }
    }

    public abstract class ComponentPrototype
    {
        public abstract bool AddToEntity(FrameBase f, EntityRef entity, in PrototypeMaterializationContext context);
    }

    public abstract class ComponentPrototype<T> : ComponentPrototype where T : unmanaged, IComponent
    {
    }

    public abstract class StructPrototype
    {
    }

    /// <summary>Authored as position and Euler degrees, like the other prototypes' rotations.</summary>
    [Serializable]
    public class Transform3DPrototype : ComponentPrototype<Transform3D>
    {
        public FPVector3 Position;
        public FPVector3 Rotation;

        public override bool AddToEntity(FrameBase f, EntityRef entity, in PrototypeMaterializationContext context)
        {
            return f.Set(entity, new Transform3D { Position = Position, Rotation = FPQuaternion.Euler(Rotation) }) == SetResult.ComponentAdded;
        }
    }

    /// <summary>The view an entity made from the prototype is drawn with.</summary>
    [Serializable]
    public class ViewPrototype : ComponentPrototype<View>
    {
        public AssetRef<EntityView> Current;

        public override bool AddToEntity(FrameBase f, EntityRef entity, in PrototypeMaterializationContext context)
        {
            return f.Set(entity, new View { Current = Current }) == SetResult.ComponentAdded;
        }
    }

    /// <summary>Index of an entity placed in a map, resolved when a prototype is materialized.</summary>
    [Serializable]
    public struct MapEntityId
    {
        public int Value;
        public readonly bool IsValid => Value > 0;
    }

    public readonly struct PrototypeMaterializationContext
    {
        public readonly EntityRef Entity;
        public readonly EntityRef[] MapEntities;

        public PrototypeMaterializationContext(EntityRef entity, EntityRef[] mapEntities = null)
        {
            Entity = entity;
            MapEntities = mapEntities;
        }
    }

    public static class PrototypeValidator
    {
        /// <summary>MapEntityId values are 1-based indices into the context's map entities.</summary>
        public static void FindMapEntity(MapEntityId id, in PrototypeMaterializationContext context, out EntityRef result)
        {
            result = id.IsValid && context.MapEntities != null && id.Value <= context.MapEntities.Length
                ? context.MapEntities[id.Value - 1] : EntityRef.None;
        }

        public static int CheckLength<T>(T[] array, int length, in PrototypeMaterializationContext context)
        {
            return Math.Min(array?.Length ?? 0, length);
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PrototypeAttribute : Attribute
    {
        public PrototypeAttribute(Type type) => Type = type;
        public Type Type { get; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class ArrayLengthAttribute : Attribute
    {
        public ArrayLengthAttribute(int length) => Length = length;
        public int Length { get; }
    }

    public enum Units
    {
        None,
        Degrees
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class UnitAttribute : Attribute
    {
        public UnitAttribute(Units unit) => Unit = unit;
        public Units Unit { get; }
    }
}
