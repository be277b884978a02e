// Stand-in for the Steamworks client library (Steamworks namespace): one local user and local lobbies, no servers.
using System;
using System.Collections.Generic;

namespace Steamworks
{
    public struct SteamId : IEquatable<SteamId>
    {
        public ulong Value;

        public static implicit operator SteamId(ulong value) => new SteamId { Value = value };
        public static implicit operator ulong(SteamId id) => id.Value;
        public static bool operator ==(SteamId a, SteamId b) => a.Value == b.Value;
        public static bool operator !=(SteamId a, SteamId b) => a.Value != b.Value;
        public bool Equals(SteamId other) => Value == other.Value;
        public override bool Equals(object obj) => obj is SteamId s && s.Value == Value;
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString();
    }

    public struct Friend
    {
        public SteamId Id { get; }

        public Friend(SteamId steamid) { Id = steamid; }

        public bool IsMe => Id == SteamClient.SteamId;
        public string Name => IsMe ? SteamClient.Name : Id.ToString();
        public override string ToString() => Name;
    }

    public static class SteamClient
    {
        private static readonly Queue<Action> Pending = new Queue<Action>();

        /// <summary>
        /// The local user's id and name are fixed defaults with public setters here, unlike
        /// Facepunch.Steamworks, where both are read-only and come from the logged-in Steam user.
        /// </summary>
        public static SteamId SteamId { get; set; } = 76561190000000001UL;
        public static string Name { get; set; } = "LocalPlayer";

        internal static void Post(Action callback) { lock (Pending) Pending.Enqueue(callback); }

        public static void RunCallbacks()
        {
            while (true)
            {
                Action next;
                lock (Pending)
                {
                    if (Pending.Count == 0) return;
                    next = Pending.Dequeue();
                }
                next();
            }
        }
    }

    public static class SteamMatchmaking
    {
        internal sealed class LobbyState
        {
            public SteamId Owner;
            public readonly List<SteamId> Members = new List<SteamId>();
        }

        internal static readonly Dictionary<ulong, LobbyState> Lobbies = new Dictionary<ulong, LobbyState>();
        private static ulong _nextLobbyId = 109775240000000001UL;

        public static event Action<Lobby, Friend, string> OnChatMessage;
        public static event Action<Lobby> OnLobbyEntered;

        /// <summary>
        /// maxMembers is ignored and the lobby exists only in this process, unlike
        /// Facepunch.Steamworks, whose CreateLobbyAsync goes through the Steam servers and returns
        /// a task.
        /// </summary>
        public static Lobby CreateLobby(int maxMembers)
        {
            var state = new LobbyState { Owner = SteamClient.SteamId };
            state.Members.Add(SteamClient.SteamId);
            var lobby = new Lobby(_nextLobbyId++);
            Lobbies[lobby.Id.Value] = state;
            SteamClient.Post(() => OnLobbyEntered?.Invoke(lobby));
            return lobby;
        }

        internal static void PostChat(Lobby lobby, Friend sender, string msg) => SteamClient.Post(() => OnChatMessage?.Invoke(lobby, sender, msg));
    }

    public struct Lobby
    {
        public SteamId Id { get; }

        public Lobby(SteamId id) { Id = id; }

        private SteamMatchmaking.LobbyState State => SteamMatchmaking.Lobbies.TryGetValue(Id.Value, out var s) ? s : null;

        public Friend Owner => new Friend(State?.Owner ?? default);

        public IEnumerable<Friend> Members
        {
            get
            {
                var s = State;
                if (s == null) yield break;
                foreach (SteamId id in s.Members.ToArray()) yield return new Friend(id);
            }
        }

        public bool SendChatString(string message)
        {
            if (State == null || !State.Members.Contains(SteamClient.SteamId)) return false;
            SteamMatchmaking.PostChat(this, new Friend(SteamClient.SteamId), message);
            return true;
        }

        public void Leave()
        {
            var s = State;
            if (s == null || !s.Members.Remove(SteamClient.SteamId)) return;
            if (s.Members.Count == 0) SteamMatchmaking.Lobbies.Remove(Id.Value);
            else if (s.Owner == SteamClient.SteamId) s.Owner = s.Members[0];
        }

        public override string ToString() => Id.ToString();
    }
}
