// Stand-in for the game's player model and input (Player, PlayerHandler, InputUpdater, ...), written from the plug-in's calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BoplFixedMath;
using UnityEngine;
using UnityEngine.InputSystem;

public enum CauseOfDeath
{
    None, StillAlive, Other, Drowned, StrongExplosion, Blast, Burnt, Squish, Stomped, bomb, Rewind, Player, Evaporated, Eaten, Boom,
    _default = None, Default = None, Unknown = Other, Water = Drowned, Squashed = Squish
}

public enum ExtraLife { None, RevivePending, Reviving }

public interface IPlayerIdHolder
{
    int GetPlayerId();
}

public class PlayerManager { }

public struct InputProfile
{
    public bool startButton_IS_DOWN, selectButton_IS_DOWN, jumpButton_IS_DOWN, jumpButton_DOWN_THIS_FRAME;
    public bool firstAbilityButton_IS_DOWN, secondAbilityButton_IS_DOWN, thirdAbilityButton_IS_DOWN;
    public bool up, left, down, right;
    public byte aim;
}

public class PlayerInfo
{
    public int playerId;
    public int AbilityButtonUsedIndex012;
    public bool isFacingRight;
    public Vec2 position;
}

public class Player
{
    public int Id;
    public int Team { get; set; }
    public Material Color;
    public List<GameObject> Abilities { get; set; } = new List<GameObject>();
    public List<Sprite> AbilityIcons { get; set; } = new List<Sprite>();
    public bool UsesKeyboardAndMouse;
    public bool CanUseAbilities = true;
    public bool IsLocalPlayer = true;
    public object inputDevice;
    public Steamworks.SteamId steamId;
    public Vector2 mouseWorldPos;
    public Fix Scale = Fix.One;
    public bool IsAlive => playersAndClonesStillAlive > 0;
    public bool stillAliveThisRound;
    public int playersAndClonesStillAlive;
    public bool WonThisRound;
    public int GamesWon;
    public bool isInvisible;
    public bool isProtectedFromTimeStop;
    public Vec2 SpawnPosition;
    public List<Vec2> RespawnPositions = new List<Vec2>();
    public CauseOfDeath CauseOfDeath = CauseOfDeath.StillAlive;
    public long TimestampWhenKilled { get; private set; }
    public ExtraLife ExtraLife { get; set; }
    public InputProfile inputProfile;
    public InputUpdater inputUpdater;

    public Player(int id, int team)
    {
        Id = id;
        Team = team;
    }

    public void Kill(int killerId, int simulationTick)
    {
        if (playersAndClonesStillAlive > 0) playersAndClonesStillAlive--;
        stillAliveThisRound = playersAndClonesStillAlive > 0;
        TimestampWhenKilled = simulationTick;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void WinAGame()
    {
        GamesWon++;
        WonThisRound = true;
    }

    public void ForceSetInputProfile(bool start, bool select, bool jump, bool ability1, bool ability2, bool ability3, byte aim, bool up, bool left, bool down, bool right)
    {
        inputProfile.jumpButton_DOWN_THIS_FRAME = jump && !inputProfile.jumpButton_IS_DOWN;
        inputProfile = new InputProfile
        {
            startButton_IS_DOWN = start, selectButton_IS_DOWN = select, jumpButton_IS_DOWN = jump,
            jumpButton_DOWN_THIS_FRAME = inputProfile.jumpButton_DOWN_THIS_FRAME,
            firstAbilityButton_IS_DOWN = ability1, secondAbilityButton_IS_DOWN = ability2, thirdAbilityButton_IS_DOWN = ability3,
            aim = aim, up = up, left = left, down = down, right = right
        };
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateFRAMEDependentInputs()
    {
        if (inputUpdater != null) inputProfile = inputUpdater.inputProfile;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Fix HorizontalAxis() => (inputProfile.right ? Fix.One : Fix.Zero) - (inputProfile.left ? Fix.One : Fix.Zero);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Fix VerticalAxis() => (inputProfile.up ? Fix.One : Fix.Zero) - (inputProfile.down ? Fix.One : Fix.Zero);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vec2 InputVector() => new Vec2(HorizontalAxis(), VerticalAxis());

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HasMouse() => UsesKeyboardAndMouse;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vec2 AimVector()
    {
        if (HasMouse())
        {
            Vec2 d = (Vec2)mouseWorldPos - Position;
            if (d != Vec2.zero) return Vec2.NormalizedSafe(d);
        }
        if (inputProfile.aim != 0)
        {
            double ang = (inputProfile.aim - 1) / 254.0 * System.Math.PI * 2.0;
            return new Vec2((Fix)System.Math.Cos(ang), (Fix)System.Math.Sin(ang));
        }
        Vec2 v = InputVector();
        return v == Vec2.zero ? Vec2.right : Vec2.NormalizedSafe(v);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartButton_isDown() => inputProfile.startButton_IS_DOWN;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SelectButton_isDown() => inputProfile.selectButton_IS_DOWN;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool JumpButton_isDown() => inputProfile.jumpButton_IS_DOWN;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool JumpButton_isDown_RAW() => inputProfile.jumpButton_IS_DOWN;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool jumpButton_PressedThisFrame() => inputProfile.jumpButton_DOWN_THIS_FRAME;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AbilityButton_1_IsDown() => inputProfile.firstAbilityButton_IS_DOWN;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AbilityButton_2_IsDown() => inputProfile.secondAbilityButton_IS_DOWN;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AbilityButton_3_IsDown() => inputProfile.thirdAbilityButton_IS_DOWN;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AbilityButton_1_IsDown_RAW() => inputProfile.firstAbilityButton_IS_DOWN;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AbilityButton_2_IsDown_RAW() => inputProfile.secondAbilityButton_IS_DOWN;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AbilityButton_3_IsDown_RAW() => inputProfile.thirdAbilityButton_IS_DOWN;

    public bool AbilityButtonIsDown(int index012)
    {
        switch (index012)
        {
            case 0: return AbilityButton_1_IsDown();
            case 1: return AbilityButton_2_IsDown();
            case 2: return AbilityButton_3_IsDown();
            default: return false;
        }
    }

    public SlimeController Slime
    {
        get
        {
            GameSessionHandler gsh = GameSessionHandler.selfRef;
            if (gsh == null || gsh.slimeControllers == null) return null;
            foreach (SlimeController sc in gsh.slimeControllers) if (sc != null && sc.GetPlayerId() == Id) return sc;
            return null;
        }
    }

    public Vec2 Position
    {
        get { SlimeController sc = Slime; return sc != null && sc.body != null ? sc.body.position : SpawnPosition; }
    }
}

public class PlayerHandler
{
    static PlayerHandler instance;
    readonly List<Player> players = new List<Player>();

    public static PlayerHandler Get() => instance ?? (instance = new PlayerHandler());
    public static void ResetState() { instance = null; }
    public List<Player> PlayerList() => players;

    public Player GetPlayer(int id)
    {
        foreach (Player p in players) if (p.Id == id) return p;
        return null;
    }
}

public class PlayerColors
{
    public class PlayerColor
    {
        public Material playerMaterial;
    }

    readonly List<PlayerColor> colors = new List<PlayerColor>();

    public PlayerColors()
    {
        Color[] palette = { new Color(1f, 0.5f, 0.1f), new Color(0.2f, 0.6f, 1f), new Color(0.3f, 0.9f, 0.3f), new Color(0.9f, 0.2f, 0.3f),
            new Color(0.8f, 0.4f, 1f), new Color(1f, 0.9f, 0.2f), new Color(0.2f, 0.9f, 0.9f), new Color(1f, 1f, 1f) };
        for (int i = 0; i < palette.Length; i++)
            colors.Add(new PlayerColor { playerMaterial = new Material(Shader.Find("Sprites/Default")) { name = "PlayerColor" + i, color = palette[i] } });
    }

    public PlayerColor this[int index] => colors[index];
    public int Count => colors.Count;
}

public class InputUpdater : MonoBehaviour
{
    public Player linkedPlayer;
    public InputProfile inputProfile;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (linkedPlayer == null || !linkedPlayer.UsesKeyboardAndMouse) return;
        Keyboard k = Keyboard.current;
        Mouse m = Mouse.current;
        if (k == null) return;
        bool jump = k.spaceKey.isPressed || k.wKey.isPressed;
        inputProfile.jumpButton_DOWN_THIS_FRAME = jump && !inputProfile.jumpButton_IS_DOWN;
        inputProfile.jumpButton_IS_DOWN = jump;
        inputProfile.left = k.aKey.isPressed;
        inputProfile.right = k.dKey.isPressed;
        inputProfile.up = k.wKey.isPressed;
        inputProfile.down = k.sKey.isPressed;
        inputProfile.startButton_IS_DOWN = k[Key.Enter].isPressed;
        inputProfile.selectButton_IS_DOWN = k.escapeKey.isPressed;
        inputProfile.firstAbilityButton_IS_DOWN = (m != null && m.leftButton.isPressed) || k.digit1Key.isPressed;
        inputProfile.secondAbilityButton_IS_DOWN = (m != null && m.rightButton.isPressed) || k.digit2Key.isPressed;
        inputProfile.thirdAbilityButton_IS_DOWN = k.digit3Key.isPressed;
        if (m != null && Camera.main != null)
        {
            Vector3 w = Camera.main.ScreenToWorldPoint(m.position.ReadValue());
            linkedPlayer.mouseWorldPos = new Vector2(w.x, w.y);
        }
    }

    private void LateUpdate()
    {
        if (linkedPlayer == null) return;
        linkedPlayer.inputUpdater = this;
        linkedPlayer.UpdateFRAMEDependentInputs();
        inputProfile.jumpButton_DOWN_THIS_FRAME = false;
    }
}
