/*
 * Runs a batch of delegates on the .NET thread pool and lets the caller poll for completion
 * instead of blocking; InactiveTaskRunner does nothing and reports every batch complete at once.
 * Schedule clears the per-slot done flags before queuing, and each wrapped delegate sets its own
 * flag when it ends, even on failure. PollForComplete returns true only when the first _length
 * flags are set, and it throws any captured failure.
 */
namespace Quantum
{
  using System;
  using System.Threading;
  using Photon.Deterministic;

  public class DotNetTaskRunner : IDeterministicPlatformTaskRunner {
    public void Schedule(Action[] delegates) {
      _length = delegates.Length;

      Array.Clear(_done, 0, _done.Length);
      // The barrier publishes the cleared flags and the new length before any queued delegate can
      // run.
      Thread.MemoryBarrier();

      for (int i = 0; i < delegates.Length; ++i) {
        ThreadPool.QueueUserWorkItem(Wrap(i, delegates[i]));
      }
    }

    public void WaitForComplete() {
      // There is no blocking wait; callers must poll with PollForComplete.
      throw new NotSupportedException();
    }

    public bool PollForComplete() {
      for (int i = 0; i < _length; ++i) {
        if (Volatile.Read(ref _done[i]) == false) {
          return false;
        }
      }

      // Exchange takes the error and clears it in one step, so a given failure is thrown only
      // once.
      var error = Interlocked.Exchange(ref _error, null);
      if (error != null) {
        throw new AggregateException(error);
      }
      return true;
    }

    private WaitCallback Wrap(int index, Action callback) {
      return (e) => {
        try {
          Assert.Check(Volatile.Read(ref _done[index]) == false);
          callback();
        } catch (Exception exception) {
          // Kept for PollForComplete to throw, so a failed batch never passes as complete.
          _error = exception;
        } finally {
          Volatile.Write(ref _done[index], true);
        }
      };
    }

    public void Dispose () {}
    
    private Boolean[] _done = new Boolean[128];
    private Int32 _length;
    private Exception _error;
  }

  public class InactiveTaskRunner : Photon.Deterministic.IDeterministicPlatformTaskRunner {
    public void Schedule(Action[] delegates) {
    }

    public void WaitForComplete() {
    }

    public bool PollForComplete() {
      return true;
    }

    public void Dispose() {
    }
  }
}
