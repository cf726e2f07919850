// Stand-in for the network client (a game's server): rooms live in this process, shared by app version, region and name.
namespace Photon.Realtime
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using Photon.Client;
    using Photon.Deterministic;
    using Quantum;

    /// <summary>Which server a client reaches: only clients with the same app version and region meet.</summary>
    [Serializable]
    public class AppSettings
    {
        public string AppVersion = "";
        public string FixedRegion = "";
    }

    public enum OperationError
    {
        NotConnected,
        AlreadyInRoom,
        RoomAlreadyExists,
        RoomDoesNotExist,
        RoomFull
    }

    /// <summary>A connect or room operation that the server refused.</summary>
    public class OperationException : Exception
    {
        public OperationException(OperationError error, string message) : base(message)
        {
            Error = error;
        }

        public OperationError Error { get; }
    }

    /// <summary>A named room on the in-process server; it is removed when its last client leaves.</summary>
    public class Room
    {
        internal readonly List<RealtimeClient> Clients = new List<RealtimeClient>();

        internal Room(string key, string name, int maxPlayers)
        {
            Key = key;
            Name = name;
            MaxPlayers = maxPlayers;
        }

        internal string Key { get; }
        public string Name { get; }
        public int MaxPlayers { get; }
        public int PlayerCount
        {
            get
            {
                lock (Clients) return Clients.Count;
            }
        }

        /// <summary>The configs of the first game started in the room; later members play with these.</summary>
        internal byte[] RuntimeConfig;
        internal DeterministicSessionConfig SessionConfig;

        /// <summary>Each member's seat: the PlayerRef its local player gets in every member's game.</summary>
        internal readonly Dictionary<RealtimeClient, int> Seats = new Dictionary<RealtimeClient, int>();
        private readonly Dictionary<RealtimeClient, DeterministicSession> games = new Dictionary<RealtimeClient, DeterministicSession>();
        private readonly Dictionary<RealtimeClient, (PlayerRef Player, RuntimePlayer Data)> players = new Dictionary<RealtimeClient, (PlayerRef, RuntimePlayer)>();

        /// <summary>Seats a member at the lowest seat no other member holds; callers hold the Clients lock.</summary>
        internal void Seat(RealtimeClient client)
        {
            var seat = 0;
            while (Seats.ContainsValue(seat)) seat++;
            Seats[client] = seat;
        }

        // The room relays players and inputs between the members' games as they come: no lockstep
        // and no rollback, so each game runs remote players on the latest input it was given and
        // the games may drift apart slightly. That is enough for this in-process stand-in.

        /// <summary>A member's game joins the relay and gets the players already in the room as remote players.</summary>
        internal void Attach(RealtimeClient client, DeterministicSession session)
        {
            lock (Clients)
            {
                games[client] = session;
                foreach (var other in players)
                    if (other.Key != client) session.AddRemotePlayer(other.Value.Player, other.Value.Data);
            }
        }

        /// <summary>A member's local player was added: every other game adds it as a remote player.</summary>
        internal void Share(RealtimeClient client, PlayerRef player, RuntimePlayer data)
        {
            lock (Clients)
            {
                players[client] = (player, data);
                foreach (var game in games)
                    if (game.Key != client) game.Value.AddRemotePlayer(player, data);
            }
        }

        /// <summary>The input a member's game took for its local player in its latest tick, passed to the others.</summary>
        internal void Relay(RealtimeClient client, Input input)
        {
            lock (Clients)
            {
                if (!players.TryGetValue(client, out var shared)) return;
                foreach (var game in games)
                    if (game.Key != client) game.Value.SetRemoteInput(shared.Player, input);
            }
        }

        /// <summary>A member's player is gone (or its game stopped, when detaching): the others remove it as disconnected.</summary>
        internal void Unshare(RealtimeClient client, bool detach)
        {
            lock (Clients)
            {
                if (detach) games.Remove(client);
                if (!players.Remove(client, out var shared)) return;
                foreach (var game in games)
                    if (game.Key != client) game.Value.RemoveRemotePlayer(shared.Player);
            }
        }
    }

    /// <summary>
    /// Connects to the in-process server, creates or joins one room and leaves it on disconnect.
    /// Operations wait out the simulated lag when network simulation is on; failures throw
    /// OperationException, and a cancelled token throws OperationCanceledException.
    /// </summary>
    public class RealtimeClient : ICommunicator
    {
        private static readonly Dictionary<string, Room> rooms = new Dictionary<string, Room>();
        private AppSettings server;

        public RealtimeClient()
        {
            UserId = Guid.NewGuid().ToString("N");
        }

        public PhotonPeer RealtimePeer { get; } = new PhotonPeer();
        public string UserId { get; set; }
        public bool IsConnected { get; private set; }
        public Room CurrentRoom { get; private set; }

        /// <summary>The PlayerRef the room gave this client's local player, or null outside a room.</summary>
        public PlayerRef? LocalPlayer
        {
            get
            {
                var room = CurrentRoom;
                if (room == null) return null;
                lock (room.Clients) return room.Seats.TryGetValue(this, out var seat) ? seat : (PlayerRef?)null;
            }
        }

        public async Task ConnectUsingSettingsAsync(AppSettings settings, CancellationToken cancellation = default)
        {
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            await RoundTrip(cancellation);
            // Copied, so later edits of the caller's settings do not move this client to another server.
            server = new AppSettings { AppVersion = settings.AppVersion ?? "", FixedRegion = settings.FixedRegion ?? "" };
            IsConnected = true;
        }

        /// <summary>Creates a room and enters it; the name must be free under this app version and region.</summary>
        public async Task<Room> CreateRoomAsync(string name, int maxPlayers, CancellationToken cancellation = default)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("A room needs a name.", nameof(name));
            if (maxPlayers < 1) throw new ArgumentOutOfRangeException(nameof(maxPlayers));
            await RoundTrip(cancellation);
            CheckCanEnter();
            var key = RoomKey(name);
            var room = new Room(key, name, maxPlayers);
            lock (rooms)
            {
                if (rooms.ContainsKey(key)) throw new OperationException(OperationError.RoomAlreadyExists, $"Room {name} already exists.");
                rooms.Add(key, room);
                room.Clients.Add(this);
                room.Seat(this);
            }
            CurrentRoom = room;
            return room;
        }

        /// <summary>Enters an existing room; a missing or full room is refused.</summary>
        public async Task<Room> JoinRoomAsync(string name, CancellationToken cancellation = default)
        {
            await RoundTrip(cancellation);
            CheckCanEnter();
            Room room;
            lock (rooms)
            {
                if (string.IsNullOrEmpty(name) || !rooms.TryGetValue(RoomKey(name), out room))
                    throw new OperationException(OperationError.RoomDoesNotExist, $"Room {name} does not exist.");
                lock (room.Clients)
                {
                    if (room.Clients.Count >= room.MaxPlayers) throw new OperationException(OperationError.RoomFull, $"Room {name} is full.");
                    room.Clients.Add(this);
                    room.Seat(this);
                }
            }
            CurrentRoom = room;
            return room;
        }

        /// <summary>Leaves the current room, if any, and closes the connection.</summary>
        public async Task DisconnectAsync()
        {
            if (!IsConnected) return;
            LeaveRoom();
            IsConnected = false;
            server = null;
            // The server hears of it after the outgoing lag; the client is disconnected at once.
            if (RealtimePeer.OutgoingDelay > 0) await Task.Delay(RealtimePeer.OutgoingDelay);
        }

        private void LeaveRoom()
        {
            var room = CurrentRoom;
            CurrentRoom = null;
            if (room == null) return;
            room.Unshare(this, true);
            lock (rooms)
            {
                lock (room.Clients)
                {
                    room.Clients.Remove(this);
                    room.Seats.Remove(this);
                    if (room.Clients.Count == 0 && rooms.TryGetValue(room.Key, out var listed) && listed == room) rooms.Remove(room.Key);
                }
            }
        }

        private void CheckCanEnter()
        {
            if (!IsConnected) throw new OperationException(OperationError.NotConnected, "Connect before entering a room.");
            if (CurrentRoom != null) throw new OperationException(OperationError.AlreadyInRoom, $"Already in room {CurrentRoom.Name}.");
        }

        private string RoomKey(string name) => $"{server.AppVersion}\n{server.FixedRegion}\n{name}";

        /// <summary>A request and its answer: the simulated lag each way, or one yield in this process.</summary>
        private async Task RoundTrip(CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            var delay = RealtimePeer.Stats.RoundtripTime;
            if (delay > 0) await Task.Delay(delay, cancellation);
            else await Task.Yield();
            cancellation.ThrowIfCancellationRequested();
        }
    }
}
