// Stand-in for the engine's animation: controllers are plain layer/state lists, the Animator keeps parameters and plays states on its own clock, and clips (blank placeholder art) hold every bone at its rest pose.
namespace UnityEngine
{
    using System;
    using System.Collections.Generic;
    using System.Text;

    public enum AnimatorCullingMode { AlwaysAnimate }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public sealed class AnimationClip : Object
    {
        public float length { get; set; } = 1f;
        public bool isLooping { get; set; }

        /// <summary>The placeholder clips hold no curves, so sampling leaves every transform where it is.</summary>
        public void SampleAnimation(GameObject go, float time) { }
    }

    /// <summary>A controller as data: named layers of named (and tagged) states, and declared parameters.</summary>
    public class RuntimeAnimatorController : Object
    {
        public sealed class State
        {
            public string name, tag = "";
            public AnimationClip motion;
            public float speed = 1f;
        }

        public sealed class Layer
        {
            public string name;
            public float defaultWeight;
            public int defaultState;
            public List<State> states = new List<State>();
        }

        public sealed class Parameter
        {
            public string name;
            public AnimatorControllerParameterType type;
            public float defaultFloat;
            public int defaultInt;
            public bool defaultBool;
        }

        public List<Layer> layers = new List<Layer>();
        public List<Parameter> parameters = new List<Parameter>();
    }

    public struct AnimatorStateInfo
    {
        public int fullPathHash { get; internal set; }
        public int shortNameHash { get; internal set; }
        public int tagHash { get; internal set; }
        public float normalizedTime { get; internal set; }

        public bool IsName(string name)
        {
            int hash = Animator.StringToHash(name);
            return hash == shortNameHash || hash == fullPathHash;
        }

    }

    public sealed class Animator : Behaviour
    {
        sealed class Playing
        {
            public RuntimeAnimatorController.State state;
            public float normalizedTime;
        }

        sealed class LayerState
        {
            public RuntimeAnimatorController.Layer layer;
            public float weight;
            public Playing current;
        }

        static readonly List<Animator> live = new List<Animator>();
        RuntimeAnimatorController controller;
        LayerState[] graph;
        readonly ValueMap<float> floats = new ValueMap<float>(), dampVelocity = new ValueMap<float>();
        readonly ValueMap<int> ints = new ValueMap<int>();
        readonly ValueMap<bool> bools = new ValueMap<bool>();
        // The placeholder clips key every bone below the Animator at its rest pose (as first bound), so each
        // evaluation writes that pose back, as authored clips overwrite their bones every frame.
        [NonSerialized] Transform[] bones;
        [NonSerialized] Vector3[] restPositions;
        [NonSerialized] Quaternion[] restRotations;

        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public float speed { get; set; } = 1f;

        /// <summary>Swapping controllers rebuilds the graph: states go to their defaults and parameters to the new declarations.</summary>
        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => controller;
            set
            {
                if (controller == value) return;
                controller = value;
                graph = null;
                ResetParameters();
            }
        }

        /// <summary>True once the graph is bound, which needs a controller and an active object.</summary>
        public bool isInitialized => Graph != null;

        /// <summary>The engine's name hash: CRC-32 of the UTF-8 name.</summary>
        public static int StringToHash(string name) => unchecked((int)Crc32.Compute(Encoding.UTF8.GetBytes(name ?? "")));

        LayerState[] Graph
        {
            get
            {
                if (graph == null && controller != null && gameObject.activeInHierarchy) Bind();
                return graph;
            }
        }

        void Bind()
        {
            if (bones == null)
            {
                bones = Array.FindAll(GetComponentsInChildren<Transform>(true), bone => bone != transform);
                restPositions = Array.ConvertAll(bones, bone => bone.localPosition);
                restRotations = Array.ConvertAll(bones, bone => bone.localRotation);
            }

            graph = new LayerState[controller.layers.Count];
            for (int i = 0; i < graph.Length; i++)
            {
                var layer = controller.layers[i];
                graph[i] = new LayerState
                {
                    layer = layer,
                    weight = i == 0 ? 1f : layer.defaultWeight,
                    current = layer.states.Count > 0
                        ? new Playing { state = layer.states[Mathf.Clamp(layer.defaultState, 0, layer.states.Count - 1)] }
                        : null,
                };
            }
        }

        void ResetParameters()
        {
            floats.Clear();
            ints.Clear();
            bools.Clear();
            dampVelocity.Clear();
            if (controller == null) return;
            foreach (var parameter in controller.parameters)
            {
                int id = StringToHash(parameter.name);
                if (parameter.type == AnimatorControllerParameterType.Float) floats.Set(id, parameter.defaultFloat);
                else if (parameter.type == AnimatorControllerParameterType.Int) ints.Set(id, parameter.defaultInt);
                else bools.Set(id, parameter.defaultBool);
            }
        }

        void OnEnable()
        {
            if (!live.Contains(this)) live.Add(this);
        }

        void OnDisable() => live.Remove(this);

        /// <summary>Advances every enabled Animator; the player loop calls this after Update, before LateUpdate.</summary>
        internal static void UpdateAll(float deltaTime)
        {
            live.RemoveAll(animator => animator == null);
            foreach (Animator animator in live.ToArray())
                if (animator.isActiveAndEnabled) animator.Update(deltaTime);
        }

        /// <summary>Runs the clock: state times advance by speed over clip length.</summary>
        public void Update(float deltaTime)
        {
            if (Graph == null) return;
            for (int i = 0; i < bones.Length; i++)
                if (bones[i] != null) bones[i].SetLocalPositionAndRotation(restPositions[i], restRotations[i]);
            float step = deltaTime * speed;
            foreach (LayerState layer in graph) Advance(layer.current, step);
        }

        static void Advance(Playing playing, float step)
        {
            if (playing == null) return;
            playing.normalizedTime += step * playing.state.speed / Length(playing.state);
        }

        static float Length(RuntimeAnimatorController.State state) =>
            state.motion != null && state.motion.length > 0f ? state.motion.length : 1f;

        /// <summary>Finds a state by short or full-path ("Layer.State") hash, in one layer or (layer -1) the first that has it.</summary>
        bool Find(int hash, int layer, out int foundLayer, out RuntimeAnimatorController.State found)
        {
            for (int i = 0; i < (Graph?.Length ?? 0); i++)
            {
                if (layer >= 0 && i != layer) continue;
                foreach (var state in graph[i].layer.states)
                {
                    if (StringToHash(state.name) == hash || StringToHash(graph[i].layer.name + "." + state.name) == hash)
                    {
                        foundLayer = i;
                        found = state;
                        return true;
                    }
                }
            }
            foundLayer = -1;
            found = null;
            if (Graph != null) Debug.LogWarning("Animator on '" + name + "' has no state with hash " + hash + ".", this);
            return false;
        }

        /// <summary>Jumps straight to the state; negative infinity means from its start.</summary>
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            if (!Find(stateNameHash, layer, out int index, out var state)) return;
            graph[index].current = new Playing { state = state, normalizedTime = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime };
        }

        LayerState LayerAt(int layerIndex) =>
            Graph != null && layerIndex >= 0 && layerIndex < graph.Length ? graph[layerIndex] : null;

        AnimatorStateInfo Info(LayerState layer, Playing playing)
        {
            if (playing == null) return default;
            var state = playing.state;
            return new AnimatorStateInfo
            {
                shortNameHash = StringToHash(state.name),
                fullPathHash = StringToHash(layer.layer.name + "." + state.name),
                tagHash = StringToHash(state.tag),
                normalizedTime = playing.normalizedTime,
            };
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            LayerState layer = LayerAt(layerIndex);
            return layer == null ? default : Info(layer, layer.current);
        }

        // The stand-in has no transitions: states change only when a script plays one.
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;

        public bool IsInTransition(int layerIndex) => false;

        public int GetLayerIndex(string layerName) => controller?.layers.FindIndex(layer => layer.name == layerName) ?? -1;

        public void SetLayerWeight(int layerIndex, float weight)
        {
            LayerState layer = LayerAt(layerIndex);
            if (layer != null) layer.weight = weight;
        }

        public float GetFloat(int id) => floats.TryGet(id, out float value) ? value : 0f;
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public void SetFloat(int id, float value) => floats.Set(id, value);

        /// <summary>Moves toward the value as a critically damped spring that settles over dampTime.</summary>
        public void SetFloat(int id, float value, float dampTime, float deltaTime)
        {
            if (dampTime <= 0f)
            {
                SetFloat(id, value);
                dampVelocity.Remove(id);
                return;
            }
            dampVelocity.TryGet(id, out float velocity);
            floats.Set(id, Mathf.SmoothDamp(GetFloat(id), value, ref velocity, dampTime, float.PositiveInfinity, deltaTime));
            dampVelocity.Set(id, velocity);
        }

        public void SetInteger(int id, int value) => ints.Set(id, value);
        public bool GetBool(int id) => bools.TryGet(id, out bool value) && value;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public void SetBool(int id, bool value) => bools.Set(id, value);

        // Triggers are bools that stay set until reset; no authored transition consumes them here.
        public void SetTrigger(int id) => bools.Set(id, true);
        public void ResetTrigger(int id) => bools.Set(id, false);
    }
}
