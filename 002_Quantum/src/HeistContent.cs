/*
 * Keeps a catalog of content definitions looked up by integer id or by string key, and spawns
 * entities from them. HeistContentSpawn.Create finds the world and its catalog through the frame's
 * runtime config, gets an enabled definition through Get, and builds the prototype entity. It then
 * places that entity and attaches a HeistContent component carrying the id and starting health.
 */
using System;
using Photon.Deterministic;

namespace Quantum
{
    [Serializable]
    public sealed class HeistContentDefinition
    {
        public int Id;
        public string Key;
        public bool Enabled;
        public HeistContentCategory Category;
        public HeistContentKind Kind;
        public AssetRef<EntityPrototype> Prototype;
        public int Value;
        public FP MaxHealth;
        public FP MoveSpeed;
    }

    public sealed class HeistContentCatalog : AssetObject
    {
        public string SourceHash;
        public HeistContentDefinition[] Definitions = Array.Empty<HeistContentDefinition>();

        /// <summary>
        /// Binary search, so Definitions must be sorted by ascending Id. With duplicate ids it
        /// returns whichever match it reaches first. An empty array gives right = -1, so the loop
        /// is skipped and the method returns false. Disabled entries are still returned here.
        /// </summary>
        public bool TryGet(int id, out HeistContentDefinition definition)
        {
            var left = 0; var right = Definitions.Length - 1;
            while (left <= right)
            {
                var middle = left + (right - left) / 2;
                var candidate = Definitions[middle];
                if (candidate.Id == id) { definition = candidate; return true; }
                if (candidate.Id < id) left = middle + 1; else right = middle - 1;
            }
            definition = null;
            return false;
        }

        /// <summary>
        /// Disabled entries count as retired and throw the same error as a missing id.
        /// </summary>
        public HeistContentDefinition Get(int id) => TryGet(id, out var definition) && definition.Enabled
            ? definition : throw new InvalidOperationException($"Content ID {id} is missing or retired.");

        /// <summary>
        /// Linear scan with ordinal, case-sensitive matching that returns the first enabled
        /// definition with that key. Order matters only if keys repeat.
        /// </summary>
        public int ResolveId(string key)
        {
            foreach (var definition in Definitions)
                if (definition.Enabled && string.Equals(definition.Key, key, StringComparison.Ordinal)) return definition.Id;
            throw new InvalidOperationException($"Content key '{key}' is missing or retired.");
        }
    }

    public static class HeistContentSpawn
    {
        public static EntityRef Create(Frame frame, int contentId, FPVector3 position, FPQuaternion rotation)
        {
            var world = frame.FindAsset<HeistWorld>(frame.RuntimeConfig.HeistWorld);
            var catalog = frame.FindAsset<HeistContentCatalog>(world.ContentCatalog);
            var definition = catalog.Get(contentId);
            // Scenery entries and entries without a valid prototype are rejected before anything
            // is created.
            if (definition.Kind != HeistContentKind.QuantumPrototype || !definition.Prototype.IsValid)
                throw new InvalidOperationException($"{definition.Key} is level scenery, not a Quantum spawn prototype.");
            var entity = frame.Create(definition.Prototype);
            if (!frame.TryGet<Transform3D>(entity, out var transform))
            {
                // The new entity is removed before throwing, so a failed spawn leaves no entity
                // without a transform in the frame.
                frame.Destroy(entity);
                throw new InvalidOperationException($"{definition.Key} requires a Transform3D prototype.");
            }
            transform.Position = position;
            transform.Rotation = rotation;
            frame.Set(entity, transform);
            frame.Set(entity, new HeistContent { DefinitionId = contentId, Health = definition.MaxHealth });
            return entity;
        }
    }
}
