/*
 * Replays recorded input by reading it in order from a bit stream. For each frame, BeginReadFrame
 * returns the byte length and CompleteReadFrame copies that many bytes into the caller's buffer.
 * Frames up to and including MaxFrame may be simulated, and Reset rewinds the stream.
 */
namespace Quantum
{
  using Photon.Deterministic;

  public class BitStreamReplayInputProvider : IDeterministicStreamReplayInputProvider
  {
    private int _maxFrame;
    private int _localActorNumber;

    private BitStream _inputStream;

    public int MaxFrame { get => _maxFrame; }
    public int LocalActorNumber { get => _localActorNumber; }

    public BitStreamReplayInputProvider(BitStream inputStream, int maxFrame, int localActorNumber = 0)
    {
      _inputStream = inputStream;
      _maxFrame = maxFrame;
      _localActorNumber = localActorNumber;
    }

    public void Reset()
    {
      _inputStream.Position = 0;
    }

    public bool CanSimulate(int frame)
    {
      return frame <= _maxFrame;
    }

    /// <summary>
    /// Reads the next length prefix and ignores the frame argument, so calls must follow the
    /// recorded order.
    /// </summary>
    public int BeginReadFrame(int frame)
    {
      return _inputStream.ReadInt();
    }

    public void CompleteReadFrame(int frame, int length, ref byte[] data)
    {
      _inputStream.ReadByteArray(data, length);
    }

    public DeterministicFrameInputTemp GetInput(int frame, int player) => default;

    public void AddRpc(int player, byte[] data, bool command)
    {
    }

    public QTuple<byte[], bool> GetRpc(int frame, int player)
    {
      return default;
    }
  }
}
