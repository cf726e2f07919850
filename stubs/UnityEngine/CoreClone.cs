// Stand-in for the engine's Instantiate: clones a hierarchy and its serialized fields, remapping inner references.
namespace UnityEngine
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using UnityEngine.SceneManagement;

    internal static class Cloner
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        const int MaxDepth = 10;
        static readonly Assembly EngineAssembly = typeof(Object).Assembly;

        internal static Object Clone(Object original, Transform parent, Vector3? position, Quaternion? rotation, bool worldStays)
        {
            if (original is null || original.m_Destroyed)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }

            var sourceGo = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceGo is null)
            {
                return CloneAsset(original);
            }

            var map = new Dictionary<object, Object>(ReferenceEqualityComparer.Instance);
            var isAsset = parent != null ? parent.gameObject.m_IsAsset : Engine.BuildingAssets;
            var scene = isAsset ? default : parent != null ? parent.gameObject.scene : SceneManager.CurrentTargetScene;
            Engine.BeginDefer();
            try
            {
                var root = CreateShells(sourceGo, null, map, isAsset, scene);
                foreach (var pair in new List<KeyValuePair<object, Object>>(map))
                {
                    if (pair.Key is Component src && src is not Transform)
                    {
                        CopyFields(src, pair.Value, map, 0);
                    }
                }

                root.name = sourceGo.name + "(Clone)";
                var rt = root.transform;
                var st = sourceGo.transform;
                if (position.HasValue)
                {
                    rt.SetParent(parent, false);
                    rt.SetPositionAndRotation(position.Value, rotation ?? Quaternion.identity);
                    rt.localScale = st.localScale;
                }
                else if (parent != null)
                {
                    rt.SetLocalPositionAndRotation(st.position, st.rotation);
                    rt.localScale = st.lossyScale;
                    if (!worldStays)
                    {
                        rt.SetLocalPositionAndRotation(st.localPosition, st.localRotation);
                        rt.localScale = st.localScale;
                    }

                    rt.SetParent(parent, worldStays);
                }
                else
                {
                    rt.SetLocalPositionAndRotation(st.position, st.rotation);
                    rt.localScale = st.lossyScale;
                }
            }
            finally
            {
                Engine.EndDefer();
            }

            return map[original];
        }

        static GameObject CreateShells(GameObject src, Transform parent, Dictionary<object, Object> map, bool isAsset, Scene scene)
        {
            var go = new GameObject(src.name);
            go.m_IsAsset = isAsset;
            go.m_Scene = scene;
            go.m_ActiveSelf = src.m_ActiveSelf;
            go.layer = src.layer;
            go.tag = src.tag;
            go.isStatic = src.isStatic;
            go.hideFlags = src.hideFlags;
            map[src] = go;
            map[src.transform] = go.transform;
            var t = go.transform;
            var st = src.transform;
            t.SetLocalPositionAndRotation(st.localPosition, st.localRotation);
            t.localScale = st.localScale;
            if (parent != null)
            {
                t.parentInternal = parent;
                parent.children.Add(t);
            }

            foreach (var c in src.m_Components)
            {
                if (c is Transform || c.m_Destroyed)
                {
                    continue;
                }

                var clone = Engine.CreateComponent(go, c.GetType());
                clone.hideFlags = c.hideFlags;
                if (clone is Behaviour b)
                {
                    b.enabled = ((Behaviour)c).enabled;
                }

                map[c] = clone;
                if (!isAsset)
                {
                    Engine.Defer(clone);
                }
            }

            foreach (var child in st.children)
            {
                CreateShells(child.gameObject, t, map, isAsset, scene);
            }

            return go;
        }

        static Object CloneAsset(Object original)
        {
            var type = original.GetType();
            Object copy;
            try
            {
                copy = (Object)Activator.CreateInstance(type, true);
            }
            catch (MissingMethodException)
            {
                copy = (Object)RuntimeHelpers.GetUninitializedObject(type);
                copy.m_InstanceID = new Object().m_InstanceID;
            }

            CopyFields(original, copy, new Dictionary<object, Object>(ReferenceEqualityComparer.Instance), 0);
            copy.name = original.name + "(Clone)";
            copy.hideFlags = original.hideFlags;
            if (copy is ScriptableObject so)
            {
                Engine.AwakeScriptable(so);
            }

            return copy;
        }

        static bool IsEngineBase(Type t) =>
            t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour) || t == typeof(ScriptableObject) || t == typeof(object) || t == typeof(ValueType);

        // Engine-side types copy every field; game types copy what the engine would serialize.
        static void CopyFields(object src, object dst, Dictionary<object, Object> map, int depth)
        {
            for (var t = src.GetType(); t != null && !IsEngineBase(t); t = t.BaseType)
            {
                var engineType = t.Assembly == EngineAssembly;
                foreach (var f in t.GetFields(Fields))
                {
                    if (f.IsLiteral || (f.IsInitOnly && !engineType) || (engineType && f.IsDefined(typeof(NonSerializedAttribute), false)))
                    {
                        continue;
                    }

                    if (!engineType && !IsSerialized(f))
                    {
                        continue;
                    }

                    if (typeof(Delegate).IsAssignableFrom(f.FieldType))
                    {
                        continue;
                    }

                    f.SetValue(dst, CopyValue(f.GetValue(src), map, depth + 1, engineType));
                }
            }
        }

        // Public or [SerializeField] fields, as the engine serializes them. Types the engine could not
        // serialize are still copied by reference (the stand-in assets are plain classes), except
        // delegates and runtime containers such as dictionaries, which keep the new instance's value.
        static bool IsSerialized(FieldInfo f)
        {
            if (f.IsDefined(typeof(NonSerializedAttribute), false) || f.IsInitOnly)
            {
                return false;
            }

            if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null && f.GetCustomAttribute<SerializeReference>() == null)
            {
                return false;
            }

            var t = f.FieldType;
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsPointer)
            {
                return false;
            }

            var isList = t.IsArray || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>));
            return isList || t == typeof(string) || !typeof(IEnumerable).IsAssignableFrom(t) || typeof(Object).IsAssignableFrom(t) || t.Assembly == EngineAssembly;
        }

        static object CopyValue(object v, Dictionary<object, Object> map, int depth, bool shallow)
        {
            switch (v)
            {
                // A null value stays null in the clone. Unity's serializer gives a null field of a
                // plain [Serializable] class a new default instance; only [SerializeReference]
                // fields keep null.
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out var mapped) ? mapped : o;
                case string:
                    return v;
            }

            var t = v.GetType();
            // Past MaxDepth the original value is shared by reference with the clone. Unity's
            // serializer stops at a depth limit and leaves deeper levels out of the copy.
            if (t.IsPrimitive || t.IsEnum || depth > MaxDepth)
            {
                return v;
            }

            if (v is Array a)
            {
                var copy = Array.CreateInstance(t.GetElementType(), a.Length);
                for (var i = 0; i < a.Length; i++)
                {
                    copy.SetValue(CopyValue(a.GetValue(i), map, depth + 1, shallow), i);
                }

                return copy;
            }

            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(t);
                foreach (var item in (IList)v)
                {
                    list.Add(CopyValue(item, map, depth + 1, shallow));
                }

                return list;
            }

            // Engine-side containers (dictionaries, sets) get their own copy; other game-side objects are shared.
            if (shallow && t.Assembly != EngineAssembly)
            {
                if (v is IEnumerable && !t.IsValueType)
                {
                    try
                    {
                        return Activator.CreateInstance(t, v);
                    }
                    catch (Exception)
                    {
                        return v;
                    }
                }

                return v;
            }

            if (t.IsValueType)
            {
                // v is already a fresh box; fix up the references inside it.
                CopyReferenceFields(v, map, depth);
                return v;
            }

            if (typeof(Delegate).IsAssignableFrom(t) || !(t.Assembly == EngineAssembly || t.IsDefined(typeof(SerializableAttribute), false)))
            {
                return v;
            }

            object instance;
            try
            {
                instance = Activator.CreateInstance(t, true);
            }
            catch (MissingMethodException)
            {
                instance = RuntimeHelpers.GetUninitializedObject(t);
            }

            // Each occurrence gets its own new instance, so two fields that shared one object end
            // up with separate copies. Unity does the same for plain serializable classes, but
            // keeps such sharing for [SerializeReference] fields.
            CopyFields(v, instance, map, depth);
            return instance;
        }

        static void CopyReferenceFields(object boxed, Dictionary<object, Object> map, int depth)
        {
            foreach (var f in boxed.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var ft = f.FieldType;
                if (ft.IsPrimitive || ft.IsEnum || ft.IsPointer || ft == typeof(string) || typeof(Delegate).IsAssignableFrom(ft) || f.IsDefined(typeof(FixedBufferAttribute), false))
                {
                    continue;
                }

                f.SetValue(boxed, CopyValue(f.GetValue(boxed), map, depth + 1, false));
            }
        }
    }
}
