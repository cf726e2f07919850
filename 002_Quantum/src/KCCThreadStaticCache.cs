/*
 * Pools reusable objects per type and per thread. Get pops a returned instance or constructs a new
 * one, and Return pushes one back.
 */
namespace Quantum {
  using System;
  using System.Collections.Generic;

  public static class KCCThreadStaticCache {
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public static T Get<T>() where T : new() {
      return KCCThreadStaticCache<T>.Get();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public static void Return<T>(T item) where T : new() {
      KCCThreadStaticCache<T>.Return(item);
    }
  }

  /// <summary>
  /// Each closed type T gets its own static class, so pools of different types never mix.
  /// </summary>
  public static class KCCThreadStaticCache<T> where T : new() {
    /// <summary>
    /// ThreadStatic gives each thread its own stack, which starts null on every thread, hence the
    /// lazy creation in both Get and Return.
    /// </summary>
    [ThreadStatic]
    private static Stack<T> _items;

    public static T Get() {
      if (_items == null) {
        _items = new Stack<T>();
      }

      return _items.Count > 0 ? _items.Pop() : new T();
    }

    public static void Return(T item) {
      if (_items == null) {
        _items = new Stack<T>();
      }

      // Nothing is reset or checked for duplicates, so returning an item twice lets two Get calls
      // receive the same instance.
      _items.Push(item);
    }
  }
}
