// Stand-in for the presentation SDK's static callback hub over the games' global callback dispatcher.
namespace Quantum
{
    using System;

    /// <summary>
    /// Subscriptions to the callbacks that games publish to CallbackDispatcher.Global (the
    /// dispatcher every game uses unless its start parameters name another).
    /// </summary>
    public static class QuantumCallback
    {
        /// <summary>Calls handler with each callback of type T; the listener is the key for unsubscribing.</summary>
        public static void Subscribe<T>(object listener, Action<T> handler) where T : QuantumGame.CallbackBase
        {
            if (listener == null) throw new ArgumentNullException(nameof(listener));
            if (handler == null) throw new ArgumentNullException(nameof(handler));
            CallbackDispatcher.Global.Subscribe(listener, handler);
        }

        /// <summary>Removes every handler the listener subscribed.</summary>
        public static void UnsubscribeListener(object listener)
        {
            if (listener != null) CallbackDispatcher.Global.UnsubscribeListener(listener);
        }
    }
}
