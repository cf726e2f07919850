/*
 * Maps simulation content ids to Unity display data, meaning a name and a prefab. A string key is
 * first resolved to an id by the simulation catalog, then the binding is found by binary search
 * over the serialized array.
 */
using System;
using Quantum;
using UnityEngine;

namespace RaccoonHeist.Content
{
    [Serializable]
    public sealed class ContentPrefab
    {
        [SerializeField] int id;
        [SerializeField] string displayName;
        [SerializeField] GameObject prefab;
        public int Id => id;
        public string DisplayName => displayName;
        public GameObject Prefab => prefab;
        public ContentPrefab(int id, string displayName, GameObject prefab) { this.id = id; this.displayName = displayName; this.prefab = prefab; }
    }

    /// <summary>
    /// Lookups by id require prefabs to be sorted ascending by Id. With duplicate ids, any matching
    /// entry may be returned.
    /// </summary>
    public sealed class ContentCatalog : ScriptableObject
    {
        [SerializeField] HeistContentCatalog simulation;
        [SerializeField] ContentPrefab[] prefabs = Array.Empty<ContentPrefab>();
        public HeistContentCatalog Simulation => simulation;

        public ContentPrefab Get(string key) => Get(simulation.ResolveId(key));

        /// <summary>
        /// If the array is empty, last is -1, so the loop never runs and the exception is thrown.
        /// </summary>
        public ContentPrefab Get(int id)
        {
            simulation.Get(id);
            int first = 0, last = prefabs.Length - 1;
            while (first <= last)
            {
                // Computing the midpoint this way avoids overflowing first + last.
                int middle = first + (last - first) / 2;
                if (prefabs[middle].Id == id) return prefabs[middle];
                if (prefabs[middle].Id < id) first = middle + 1; else last = middle - 1;
            }
            throw new InvalidOperationException($"Missing Unity binding for content {id}.");
        }
    }
}
