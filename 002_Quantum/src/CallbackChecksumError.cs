/*
 * Callback payload with ID 9 for a checksum error, holding the error and the raw frames involved.
 * Frames converts the raw frames to Frame on first access and caches the result.
 */
namespace Quantum
{
  using System;
  using Photon.Deterministic;

  public sealed class CallbackChecksumError : QuantumGame.CallbackBase
  {
    public const Int32 ID = 9;
    public  DeterministicTickChecksumError Error;
    public  Int32 FrameCount => Frames.Length;
    internal DeterministicFrame[] _rawFrames;
    internal Frame[] _convertedFrame;

    internal CallbackChecksumError(QuantumGame game) : base(ID, game)
    {
    }
    public Frame GetFrame(Int32 index) => Frames[index];

    public Frame[] Frames { 
      get
      {
        // The conversion runs once; FrameCount, GetFrame and later reads all reuse the cached
        // array.
        if (_convertedFrame == null)
        {
          _convertedFrame = new Frame[_rawFrames.Length];
          for (Int32 i = 0; i < _rawFrames.Length; i++)
          {
            _convertedFrame[i] = (Frame)_rawFrames[i];
          }
        }
        return _convertedFrame;
      }
    }
  }
}
