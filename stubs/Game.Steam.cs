// Stand-in for the game's Steam lobby glue (SteamManager, SteamConnection, SteamFrame), written from the plug-in's calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Steamworks;
using UnityEngine;

public class SteamManager : MonoBehaviour
{
    public static SteamManager instance;

    private Lobby currentLobby;
    public List<SteamConnection> connectedPlayers = new List<SteamConnection>();
    public int startFrameBuffer = 2;
    public readonly List<string> chatLog = new List<string>();

    public NamedSpriteList abilityIcons { get; set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        SteamMatchmaking.OnChatMessage += OnChatMessageCallback;
        SteamMatchmaking.OnLobbyEntered += OnLobbyEnteredCallback;
    }

    private void Update() => SteamClient.RunCallbacks();

    private void OnDestroy()
    {
        SteamMatchmaking.OnChatMessage -= OnChatMessageCallback;
        SteamMatchmaking.OnLobbyEntered -= OnLobbyEnteredCallback;
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnChatMessageCallback(Lobby lobby, Friend sender, string msg)
    {
        if (lobby.Id != currentLobby.Id) return;
        chatLog.Add(sender.Name + ": " + msg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HostGame()
    {
        if (currentLobby.Id.Value != 0) LeaveLobby();
        OnLobbyCreatedCallback(SteamMatchmaking.CreateLobby(4));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HostNextLevel() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartHostedGame()
    {
        GameLobby.isOnlineGame = currentLobby.Id.Value != 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnLobbyCreatedCallback(Lobby lobby)
    {
        currentLobby = lobby;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnLobbyEnteredCallback(Lobby lobby)
    {
        currentLobby = lobby;
        connectedPlayers.Clear();
        foreach (Friend member in lobby.Members)
            if (!member.IsMe) connectedPlayers.Add(new SteamConnection(member.Id));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnLobbyMemberJoinedCallback(Lobby lobby, Friend friend)
    {
        if (!friend.IsMe && connectedPlayers.TrueForAll(c => c.id != friend.Id)) connectedPlayers.Add(new SteamConnection(friend.Id));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LeaveLobby()
    {
        currentLobby.Leave();
        currentLobby = default;
        connectedPlayers.Clear();
        GameLobby.isOnlineGame = false;
    }
}

public class SteamConnection
{
    public SteamId id;
    public float Ping;

    public SteamConnection(SteamId id) { this.id = id; }
}

public class SteamFrame : MonoBehaviour
{
    public Friend friend;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { }
}
