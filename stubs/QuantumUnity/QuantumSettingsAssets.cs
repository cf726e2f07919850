// Stand-in for the presentation SDK's settings holders: server settings, session config asset and the scene's map data.
namespace Quantum
{
    using Photon.Deterministic;
    using Photon.Realtime;
    using UnityEngine;

    /// <summary>Where and under which app version the network client connects.</summary>
    public class PhotonServerSettings : ScriptableObject
    {
        public AppSettings AppSettings = new AppSettings();
    }

    /// <summary>The session config a runner is started with.</summary>
    public class QuantumDeterministicSessionConfigAsset : ScriptableObject
    {
        public DeterministicSessionConfig Config = new DeterministicSessionConfig();
    }

    /// <summary>Names the map asset the scene is the view of; RuntimeConfig.Map is set from it.</summary>
    public class QuantumMapData : MonoBehaviour
    {
        public AssetRef<Map> Asset;
    }
}
