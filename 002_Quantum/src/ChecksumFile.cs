/*
 * Keeps a serializable list of per-frame checksums and checks later checksums against it.
 * RecordChecksum appends entries in call order and grows the array in blocks of GrowSize.
 * VerifyChecksum assumes the entries are spaced by the session's checksum interval and finds an
 * entry by arithmetic instead of by search. Clone copies only the entries written so far.
 */
using System;
using Photon.Deterministic;

namespace Quantum
{
  [Serializable]
  public class ChecksumFile
  {
    public const Int32 GrowSize = 3600;

    [Serializable]
    public struct ChecksumEntry
    {
      public Int32 Frame;
      public Int64 ChecksumAsLong;
    }
    
    public ChecksumEntry[] Checksums;
    private Int32 writeIndex;

    internal void RecordChecksum(QuantumGame game, Int32 frame, UInt64 checksum) {
      if (Checksums == null) {
        Checksums = new ChecksumEntry[GrowSize];
      }

      // Grows by a whole block when full; for example, the 3601st record resizes the array from
      // 3600 to 7200 entries.
      if ((writeIndex + 1) > Checksums.Length) {
        Array.Resize(ref Checksums, Checksums.Length + GrowSize);
      }

      Checksums[writeIndex].Frame = frame;
      Checksums[writeIndex].ChecksumAsLong = ChecksumFileHelper.UlongToLong(checksum);

      writeIndex += 1;
    }

    internal void VerifyChecksum(QuantumGame game, Int32 frame, UInt64 checksum) {
      if (Checksums.Length == 0) {
        return;
      }
      // Example: with a first recorded frame of 100 and an interval of 10, frame 150 gives index
      // 5. Frames past the recorded range are not checked.
      var index = (frame - Checksums[0].Frame) / game.Session.SessionConfig.ChecksumInterval;
      if (index < Checksums.Length) {
        // shortcut check
        Assert.Check(Checksums[index].Frame == frame, "Unexpected checksum frame {0} instead of {1}", Checksums[index].Frame, frame);
        Assert.Check(Checksums[index].ChecksumAsLong == ChecksumFileHelper.UlongToLong(checksum), "Checksum mismatch at frame {0}", frame);
      }
    }

    public ChecksumFile Clone() {
      if (Checksums == null) {
        return new ChecksumFile();
      }
      
      // The clone's array is trimmed to writeIndex, so the next record on the clone grows it by
      // one block.
      var clone = new ChecksumFile() {
        Checksums = new ChecksumEntry[writeIndex],
        writeIndex = writeIndex,
      };
      Array.Copy(Checksums, clone.Checksums, writeIndex);
      return clone;
    }

    internal void Clear() {
      // Keeps the allocated array and zeroes its entries, so recording restarts at index 0 without
      // reallocating.
      writeIndex = 0;
      if (Checksums != null) {
        for (Int32 i = 0; i < Checksums.Length; i++) {
          Checksums[i] = default;
        }
      }
    }
  }

  public static class ChecksumFileHelper
  {
    /// <summary>
    /// Reinterprets the 64 bits without conversion, so values above Int64.MaxValue become negative,
    /// and LongToULong turns them back into the same value.
    /// </summary>
    public static unsafe Int64 UlongToLong(UInt64 value) {
      return *((Int64*) &value);
    }

    public static unsafe UInt64 LongToULong(Int64 value) {
      return *((UInt64*) &value);
    }
  }
}
