/*
 * Stand-in for the game's own types (players, HUD, round, stats), DunGen's dungeon tiles, Dissonance's
 * voice state and Steamworks, none of which can run here. Fields hold what the add-on reads; the
 * HUD methods that the add-on patches keep the game's plain behaviour: chat opens for the living,
 * a sent line goes to every client's chat, stats fill the results screen.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Dissonance
{
    /// <summary>
    /// IsSpeaking can be set freely in this stub; in Dissonance it is read-only and follows the
    /// player's voice.
    /// </summary>
    public class VoicePlayerState { public bool IsSpeaking { get; set; } }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public bool isPlayerDead, isTypingChat, isInsideFactory, isInHangarShipRoom, inVehicleAnimation, isCrouching, isSprinting, isPlayerControlled = true, isClimbingLadder, jetpackControls;
        public float isInGameOverAnimation, carryWeight = 1f;
        public int health = 100;
        public QuickMenuManager quickMenuManager;
        public PlayerControllerB spectatedPlayerScript;
        public Light nightVision;
        public Camera gameplayCamera;
        public SkinnedMeshRenderer thisPlayerModel, thisPlayerModelLOD1, thisPlayerModelLOD2, thisPlayerModelArms;
        public GameObject headCostumeContainer, lowerTorsoCostumeContainer;
        public Transform localItemHolder, serverItemHolder, serverItemHolderNonTorsoRelative;
        public string playerUsername = "Player";
        public ulong playerSteamId, playerClientId, actualClientId;
        public Dissonance.VoicePlayerState voicePlayerState;
    }
}

public class GrabbableObject : NetworkBehaviour { }

public class QuickMenuManager : MonoBehaviour { public bool isMenuOpen; }

public class EndOfGameStats
{
    public int deaths;
    public int scrapValueCollected;
    public PlayerStats[] allPlayerStats = new PlayerStats[0];
}

public class PlayerStats
{
    public List<string> playerNotes = new();
    public int stepsTaken, damageTaken;
    public bool isActivePlayer = true;
}

/// <summary>The round's grade letter and the other texts of the results screen.</summary>
public class EndOfGameStatUIElements { public TextMeshProUGUI gradeLetter; }

/// <summary>A HUD element that the game fades toward targetAlpha.</summary>
public class HUDElement { public CanvasGroup canvasGroup; public float targetAlpha; }

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; set; }
    public TextMeshProUGUI spectatingPlayerText, chatText;
    public RawImage playerScreenTexture;
    public Animator endgameStatsAnimator;
    public EndOfGameStatUIElements statsUIElements = new();
    public TMP_InputField chatTextField;
    public List<string> ChatMessageHistory = new();
    public HUDElement Chat = new();
    public bool hidden;
    void Awake() => Instance = this;
    /// <summary>The chat fades toward its target alpha, as the game's HUD does.</summary>
    void Update() { if (Chat.canvasGroup) Chat.canvasGroup.alpha = Mathf.MoveTowards(Chat.canvasGroup.alpha, Chat.targetAlpha, 2f * Time.deltaTime); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FillEndGameStats(EndOfGameStats stats, int scrapCollected = 0) {
        var total = RoundManager.Instance ? RoundManager.Instance.totalScrapValueInLevel : 0f;
        var share = total > 0 ? scrapCollected / total : 0f;
        if (statsUIElements != null && statsUIElements.gradeLetter) statsUIElements.gradeLetter.text = share >= .8f ? "S" : share >= .5f ? "A" : share >= .35f ? "B" : share >= .2f ? "C" : share >= .06f ? "D" : "F";
    }
    /// <summary>
    /// ApplyPenalty does nothing in this stub, while the game's method charges the penalty for dead
    /// players and shows it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyPenalty(int playersDead, int bodiesInsured) { }
    /// <summary>
    /// Only the flag is recorded here; the game fades its HUD elements out or back in.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HideHUD(bool hide) => hidden = hide;
    /// <summary>Opens the chat box, which the game allows only to a living local player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EnableChat_performed(InputAction.CallbackContext context) {
        var me = StartOfRound.Instance ? StartOfRound.Instance.localPlayerController : null;
        if (!me || me.isPlayerDead || me.isTypingChat) return;
        me.isTypingChat = true; chatTextField.ActivateInputField(); chatTextField.Select(); Chat.targetAlpha = 1f;
    }
    /// <summary>Sends the typed line to everyone's chat and closes the box.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SubmitChat_performed(InputAction.CallbackContext context) {
        var me = StartOfRound.Instance ? StartOfRound.Instance.localPlayerController : null;
        if (!me || !me.isTypingChat) return;
        // The line reaches only this machine's chat in this stub; the game sends it through the
        // server to every client.
        if (!me.isPlayerDead && !string.IsNullOrEmpty(chatTextField.text) && chatTextField.text.Length < 50)
            AddChatMessage(chatTextField.text, me.playerUsername);
        me.isTypingChat = false; chatTextField.text = ""; chatTextField.DeactivateInputField(); Chat.targetAlpha = 0f;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddChatMessage(string chatMessage, string nameOfUserWhoTyped = "") {
        if (ChatMessageHistory.Count >= 4) ChatMessageHistory.RemoveAt(0);
        ChatMessageHistory.Add(string.IsNullOrEmpty(nameOfUserWhoTyped) ? chatMessage : $"<color=#FF0000>{nameOfUserWhoTyped}</color>: <color=#FFFF00>'{chatMessage}'</color>");
        if (chatText) chatText.text = string.Join("\n", ChatMessageHistory);
    }
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; set; }
    public PlayerControllerB localPlayerController;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public bool overrideSpectateCamera;
    public Camera spectateCamera, activeCamera;
    public int walkableSurfacesMask, collidersAndRoomMaskAndDefault = ~0;
    void Awake() => Instance = this;
    /// <summary>
    /// Empty in this stub, while the game's method moves the round on to the next day.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PassTimeToNextDay(int connectedPlayersOnServer = 0) { }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; set; }
    public DunGen.RuntimeDungeon dungeonGenerator;
    public float totalScrapValueInLevel;
    void Awake() => Instance = this;
}

public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance { get; set; }
    public int votesForShipToLeaveEarly;
    void Awake() => Instance = this;
}

public class MineshaftElevatorController : NetworkBehaviour
{
    public Collider elevatorBounds;
    public Transform elevatorInsidePoint;
}

namespace DunGen
{
    public class Doorway : MonoBehaviour { public Doorway ConnectedDoorway; public Tile Tile; }
    public class TilePlacementData { public Bounds LocalBounds; }
    public class Tile : MonoBehaviour
    {
        public List<Doorway> UsedDoorways = new();
        public Dungeon Dungeon;
        public TilePlacementData Placement = new();
        public bool HasValidBounds => Placement.LocalBounds.size != Vector3.zero;
    }
    public class Dungeon : MonoBehaviour { public List<Tile> AllTiles = new(); }
    public class DungeonGenerator { public Dungeon CurrentDungeon; }
    public class RuntimeDungeon : MonoBehaviour { public DungeonGenerator Generator = new(); }
}

namespace Steamworks
{
    public struct SteamId { public ulong Value; public static implicit operator SteamId(ulong value) => new() { Value = value }; }
    /// <summary>There is no Steam client: an avatar is a small image generated from the id, none for id 0.</summary>
    public static class SteamFriends
    {
        /// <summary>
        /// Asked counts the avatar requests in this stub only; Facepunch.Steamworks has no such
        /// member and gets the avatar from Steam.
        /// </summary>
        public static int Asked { get; private set; }
        public static Task<Data.Image?> GetSmallAvatarAsync(SteamId steamId) {
            Asked++;
            if (steamId.Value == 0) return Task.FromResult<Data.Image?>(null);
            var data = new byte[32 * 32 * 4];
            for (int i = 0; i < data.Length; i++) data[i] = (byte)(i % 4 == 3 ? 255 : steamId.Value >> (i % 4 * 8));
            return Task.FromResult<Data.Image?>(new Data.Image { Width = 32, Height = 32, Data = data });
        }
    }
}

namespace Steamworks.Data
{
    public struct Image { public uint Width; public uint Height; public byte[] Data; }
}
