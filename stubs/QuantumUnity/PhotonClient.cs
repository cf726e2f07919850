// Stand-in for the network client's transport peer: connection stats and network simulation settings as plain values.
namespace Photon.Client
{
    /// <summary>The transport under a RealtimeClient. Rooms live in this process, so there is no real wire.</summary>
    public class PhotonPeer
    {
        public PhotonPeer()
        {
            Stats = new PeerStats(this);
        }

        public PeerStats Stats { get; }
        public NetworkSimulationSet NetworkSimulationSettings { get; } = new NetworkSimulationSet();

        /// <summary>Applies NetworkSimulationSettings to round trips and operations while true.</summary>
        public bool IsSimulationEnabled { get; set; }

        /// <summary>Milliseconds an operation takes one way: the simulated lag, or none in this process.</summary>
        internal int OutgoingDelay => IsSimulationEnabled ? System.Math.Max(0, NetworkSimulationSettings.OutgoingLag) : 0;
        internal int IncomingDelay => IsSimulationEnabled ? System.Math.Max(0, NetworkSimulationSettings.IncomingLag) : 0;
    }

    public class PeerStats
    {
        private readonly PhotonPeer peer;

        internal PeerStats(PhotonPeer peer) => this.peer = peer;

        /// <summary>Milliseconds there and back: both simulated lags (the server is in this process).</summary>
        public int RoundtripTime => peer.OutgoingDelay + peer.IncomingDelay;
    }

    /// <summary>Lag and jitter in milliseconds and loss in percent, each way.</summary>
    public class NetworkSimulationSet
    {
        public int IncomingLag;
        public int OutgoingLag;
        public int IncomingJitter;
        public int OutgoingJitter;
        public int IncomingLossPercentage;
        public int OutgoingLossPercentage;
    }
}
