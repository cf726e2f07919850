// Stand-in for the engine's UnityEngine.Events: UnityAction delegates and UnityEvent listener lists.
namespace UnityEngine.Events
{
    using System;
    using System.Collections.Generic;

    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    [Serializable]
    public abstract class UnityEventBase
    {
        // Listener exceptions are logged and the rest still run, as in the engine.
        protected static void Run(Action call)
        {
            try
            {
                call();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        // Not serialized: the cloner leaves runtime listeners behind like the engine.
        [NonSerialized]
        List<UnityAction> listeners = new();

        public void AddListener(UnityAction call) => (listeners ??= new()).Add(call);

        public void Invoke()
        {
            foreach (var l in (listeners ?? new()).ToArray())
            {
                Run(() => l());
            }
        }
    }
}
