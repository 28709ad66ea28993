/*
 * The loader's and the game's part for the example and the tests: a round on the stand-ins with a
 * HUD, a spectate camera that the game points at the watched player, four players, a facility of
 * two rooms under the map, and the plug-in added as the loader adds it. The camera is read as it
 * renders, since the add-on puts it back after each frame.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using DunGen;
using GameNetcodeStuff;
using RenraDex.Watch;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.UI;

/// <summary>
/// Builds a playable round for the add-on: a server network manager, a level with 900 scrap, a
/// two-room facility 100 units under the ground, a HUD, a disabled spectate camera and four
/// players, with "You" as the local player. The constructor ends by loading the plug-in, so the
/// plug-in finds every part in place. Commands change player flags, cameras and the HUD directly,
/// and Frames advances time. Watch, hooked to camera rendering, records the spectate camera's pose
/// and lens, and the fill light, as each shot begins. GameLoop moves that camera behind the watched
/// player each frame.
/// </summary>
public sealed class Scene
{
    /// <summary>
    /// hud and plugin are replaced by BuildHud and LoadPlugin, so read them fresh after those
    /// calls.
    /// </summary>
    public Plugin plugin; public HUDManager hud; public StartOfRound round; public NetworkManager net;
    public readonly List<PlayerControllerB> players = new();
    public PlayerControllerB me => round.localPlayerController;
    /// <summary>The spectate camera's pose and lens, and the fill light, as last rendered.</summary>
    public Vector3 shotPosition, shotAngles; public float shotFov, shotNear; public bool fillOn; public float fillIntensity;
    /// <summary>
    /// rendered stays false until the spectate camera first renders; until then the shot fields
    /// hold no shot.
    /// </summary>
    public bool rendered;

    /// <summary>Builds the round and loads the plug-in, with the given plug-ins already loaded.</summary>
    public Scene(string configDirectory, params string[] loaded) {
        Paths.ConfigPath = configDirectory;
        // The loaded list is emptied first, so it holds exactly the ids passed in.
        Chainloader.PluginInfos.Clear();
        foreach (var id in loaded) Chainloader.PluginInfos[id] = new PluginInfo();
        net = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        // This machine is the server with client id 0, the same id the local player gets, so
        // FromClient payloads arrive here from the other players' ids.
        NetworkManager.Singleton = net; net.IsServer = true; net.LocalClientId = 0;
        new GameObject("TimeOfDay").AddComponent<TimeOfDay>();
        var level = new GameObject("RoundManager").AddComponent<RoundManager>(); level.totalScrapValueInLevel = 900;
        level.dungeonGenerator = BuildFacility();
        // The ground box is centred half a unit down with height 1, so its top is at y 0, where
        // the players stand.
        var ground = new GameObject("Ground").AddComponent<BoxCollider>(); ground.center = new Vector3(0, -.5f, 0); ground.size = new Vector3(400, 1, 400);
        BuildHud();
        round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        var spectate = new GameObject("SpectateCamera", typeof(Camera));
        // The spectate camera stays off until Kill turns it on.
        round.spectateCamera = spectate.GetComponent<Camera>(); round.spectateCamera.enabled = false;
        // Every layer counts as walkable.
        round.walkableSurfacesMask = ~0;
        string[] names = { "You", "Alice", "Bao", "Chen" };
        // Players get client ids 0 to 3 and stand at x 0, 3, 6 and 9, at z 6.
        for (int i = 0; i < names.Length; i++) players.Add(BuildPlayer(names[i], (ulong)i, new Vector3(i * 3, 0, 6)));
        round.allPlayerScripts = players.ToArray(); round.localPlayerController = players[0]; players[0].IsOwner = true;
        round.activeCamera = players[0].gameplayCamera;
        // GameLoop takes this scene so its LateUpdate can reach the local player and the spectate
        // camera.
        new GameObject("Game").AddComponent<GameLoop>().scene = this;
        LoadPlugin();
    }

    /// <summary>Adds the plug-in as the loader does, so its Awake runs.</summary>
    public void LoadPlugin() {
        // A previous plug-in's host object is destroyed before a new one is added.
        if (plugin) Object.Destroy(plugin.gameObject);
        var host = new GameObject("BepInEx_Manager"); Object.DontDestroyOnLoad(host);
        plugin = host.AddComponent<Plugin>();
        // Removing the handler before adding it keeps a single Watch subscription however often
        // the plug-in is reloaded.
        RenderPipelineManager.beginCameraRendering -= Watch; RenderPipelineManager.beginCameraRendering += Watch;
    }

    void Watch(ScriptableRenderContext _, Camera camera) {
        // Only the spectate camera's shots are recorded; the players' eye cameras are ignored.
        if (camera != round.spectateCamera) return;
        rendered = true; shotPosition = camera.transform.position; shotAngles = camera.transform.eulerAngles; shotFov = camera.fieldOfView; shotNear = camera.nearClipPlane;
        var fill = Object.FindFirstObjectByType<UnityEngine.Rendering.HighDefinition.HDAdditionalLightData>();
        // With no light of that type in the scene, the fill reads as off with intensity 0.
        fillOn = fill && fill.GetComponent<Light>().enabled; fillIntensity = fill ? fill.intensity : 0;
    }

    /// <summary>
    /// Two rooms, 12 by 4 by 12, sit at x 0 and 14 under the map at y -100, each with a floor, a
    /// ceiling and walls at z ±6.5, and doors at world x 6 and 8 linked to each other.
    /// </summary>
    static RuntimeDungeon BuildFacility() {
        var generator = new GameObject("Facility").AddComponent<RuntimeDungeon>();
        var dungeon = generator.gameObject.AddComponent<Dungeon>(); generator.Generator.CurrentDungeon = dungeon;
        Doorway last = null;
        for (int i = 0; i < 2; i++) {
            var room = new GameObject("Room" + i).AddComponent<Tile>(); room.transform.position = new Vector3(i * 14, -100, 0);
            room.transform.SetParent(generator.transform); room.Dungeon = dungeon; room.Placement.LocalBounds = new Bounds(new Vector3(0, 2, 0), new Vector3(12, 4, 12));
            Wall(room.transform, new Vector3(0, -.5f, 0), new Vector3(12, 1, 12)); Wall(room.transform, new Vector3(0, 4.5f, 0), new Vector3(12, 1, 12));
            Wall(room.transform, new Vector3(0, 2, -6.5f), new Vector3(12, 4, 1)); Wall(room.transform, new Vector3(0, 2, 6.5f), new Vector3(12, 4, 1));
            var door = new GameObject("Door").AddComponent<Doorway>(); door.transform.SetParent(room.transform, false); door.transform.localPosition = new Vector3(i == 0 ? 6 : -6, 0, 0); door.Tile = room;
            room.UsedDoorways.Add(door); dungeon.AllTiles.Add(room);
            if (last) { last.ConnectedDoorway = door; door.ConnectedDoorway = last; }
            last = door;
        }
        return generator;
    }

    static Collider Wall(Transform parent, Vector3 at, Vector3 size) {
        var wall = new GameObject("Wall").AddComponent<BoxCollider>(); wall.transform.SetParent(parent, false);
        wall.transform.localPosition = at; wall.size = size; return wall;
    }

    /// <summary>A thin partition across the line from the spectate camera's last shot to the watched player.</summary>
    public void Obstruct() {
        // Needs a watched player. With the camera at (0, 2.2, 2.8) behind a target at (0, 0, 6),
        // the point 75% along is at z 5.2, so a 9 by 3 pane 0.1 thick stands at (0, 1.5, 5.2)
        // facing the target.
        var target = me.spectatedPlayerScript.transform.position; var between = Vector3.Lerp(shotPosition, target, .75f);
        var panel = new GameObject("Partition").AddComponent<BoxCollider>(); panel.transform.position = new Vector3(between.x, target.y + 1.5f, between.z);
        panel.transform.rotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(target - shotPosition, Vector3.up)); panel.size = new Vector3(9, 3, .1f);
    }

    static T Child<T>(Transform parent, string name) where T : Component {
        var item = new GameObject(name, typeof(RectTransform)); item.transform.SetParent(parent, false); return item.AddComponent<T>();
    }

    /// <summary>Replaces the HUD, as loading a new scene does.</summary>
    public void BuildHud() {
        // The old HUD is destroyed, and a new one is built with the parts that the add-on and
        // Report read.
        if (hud) Object.Destroy(hud.gameObject);
        hud = new GameObject("HUD", typeof(RectTransform)).AddComponent<HUDManager>();
        hud.spectatingPlayerText = Child<TextMeshProUGUI>(hud.transform, "Spectating");
        // Panel takes its font from this text.
        hud.spectatingPlayerText.font = new TMP_FontAsset("Game font with CJK fallback", "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789观战");
        hud.chatText = Child<TextMeshProUGUI>(hud.transform, "ChatText");
        hud.chatTextField = Child<TMP_InputField>(hud.transform, "ChatField");
        // Chat starts fully transparent.
        hud.Chat.canvasGroup = Child<CanvasGroup>(hud.transform, "Chat"); hud.Chat.canvasGroup.alpha = 0;
        hud.playerScreenTexture = Child<RawImage>(hud.transform, "PlayerScreen"); hud.playerScreenTexture.texture = new RenderTexture(1920, 1080, 24);
        hud.endgameStatsAnimator = Child<Animator>(hud.transform, "EndgameStats");
        // The grade letter is where Panel.Snapshot reads the grade.
        hud.statsUIElements.gradeLetter = Child<TextMeshProUGUI>(hud.endgameStatsAnimator.transform, "Grade");
    }

    PlayerControllerB BuildPlayer(string name, ulong id, Vector3 at) {
        var p = new GameObject(name).AddComponent<PlayerControllerB>();
        // Each player gets a distinct non-zero Steam id, so Panel.Avatar, which skips id 0, asks
        // for every one.
        p.transform.position = at; p.playerUsername = name; p.playerClientId = p.actualClientId = id; p.playerSteamId = 76561198000000000 + id;
        p.voicePlayerState = new Dissonance.VoicePlayerState();
        var eye = new GameObject("Eye", typeof(Camera)); eye.transform.SetParent(p.transform, false); eye.transform.localPosition = new Vector3(0, 1.6f, 0);
        // Only the local player's eye camera starts enabled.
        p.gameplayCamera = eye.GetComponent<Camera>(); p.gameplayCamera.enabled = id == 0;
        p.thisPlayerModel = new GameObject("Body").AddComponent<SkinnedMeshRenderer>(); p.thisPlayerModel.transform.SetParent(p.transform, false);
        p.nightVision = new GameObject("NightVision").AddComponent<Light>(); p.nightVision.transform.SetParent(p.transform, false); p.nightVision.range = 8;
        p.quickMenuManager = p.gameObject.AddComponent<QuickMenuManager>();
        return p;
    }

    /// <summary>
    /// Names match without regard to case; an unknown name gives null.
    /// </summary>
    public PlayerControllerB Find(string name) => players.FirstOrDefault(p => string.Equals(p.playerUsername, name, System.StringComparison.OrdinalIgnoreCase));

    public void Frames(int count) { for (int i = 0; i < count; i++) UnityEngine.Frames.Step(); }

    /// <summary>Presses a key; it counts during the next frame, which this runs.</summary>
    public void Press(Key key) { Keyboard.current[key].Press(); Frames(1); }

    /// <summary>The local player dies and the game's spectate camera takes over on the first living player.</summary>
    public void Kill() {
        // The local player is marked dead before the spectated player is chosen, so the choice
        // skips them; if everyone is dead it is null.
        me.isPlayerDead = true; me.isPlayerControlled = false; me.gameplayCamera.enabled = false;
        round.spectateCamera.enabled = true; round.activeCamera = round.spectateCamera;
        me.spectatedPlayerScript = players.FirstOrDefault(p => !p.isPlayerDead);
    }

    public void Revive(PlayerControllerB p) {
        p.isPlayerDead = false; p.isPlayerControlled = true;
        // Reviving another player only changes flags; the cameras change back only for the local
        // player.
        if (p != me) return;
        me.gameplayCamera.enabled = true; round.spectateCamera.enabled = false; round.activeCamera = me.gameplayCamera; me.spectatedPlayerScript = null;
    }

    public void Move(PlayerControllerB p, string where) {
        // The two flags never both hold; any word other than inside or ship means outside.
        p.isInsideFactory = where == "inside"; p.isInHangarShipRoom = where == "ship";
        // Inside puts the player in the first room, ship at z -30 on the ground, and outside back
        // at z 6 at the same x.
        p.transform.position = where switch { "inside" => new Vector3(2, -100, -2), "ship" => new Vector3(0, 0, -30), _ => new Vector3(p.transform.position.x, 0, 6) };
    }

    /// <summary>Another client sends a raw payload to this machine, the server.</summary>
    public void FromClient(PlayerControllerB p, ChatProtocol.Kind kind, string text) {
        using var writer = new FastBufferWriter(ChatProtocol.PacketCapacity, Allocator.Temp);
        // The payload is the kind as a byte, then the protocol version, then the text, delivered
        // as if sent by that player's client.
        writer.WriteValueSafe((byte)kind); writer.WriteValueSafe(ChatProtocol.Version); writer.WriteValueSafe(text);
        net.CustomMessagingManager.Deliver(ChatProtocol.MessageName, p.actualClientId, writer.ToArray());
    }

    public void Type(string line) {
        // Opening, filling and submitting in one call does what chat open, chat type and chat send
        // do as three commands.
        hud.EnableChat_performed(default);
        hud.chatTextField.text = line;
        hud.SubmitChat_performed(default);
    }

    /// <summary>The round ends as the game ends it: stats filled, then the results screen cued.</summary>
    public void EndRound(int scrap) {
        // Deaths count the dead players, and only dead players get a note, which Panel shows after
        // their status.
        var stats = new EndOfGameStats { deaths = players.Count(p => p.isPlayerDead), scrapValueCollected = scrap, allPlayerStats = players.Select(p => new PlayerStats { playerNotes = p.isPlayerDead ? new() { "Most paranoid." } : new() }).ToArray() };
        hud.FillEndGameStats(stats, scrap);
        hud.endgameStatsAnimator.SetTrigger("displayStats");
    }

    /// <summary>
    /// Clearing lastTrigger makes Report stop printing the results line, and every player lives
    /// again for the new day.
    /// </summary>
    public void NextDay() { round.PassTimeToNextDay(); hud.endgameStatsAnimator.lastTrigger = null; foreach (var p in players) Revive(p); }

    /// <summary>Writes one setting into the .cfg file and has the plug-in's config read it again.</summary>
    public void Set(string section, string key, string value) {
        var path = plugin.Config.ConfigFilePath; var lines = File.ReadAllLines(path); string at = "";
        for (int i = 0; i < lines.Length; i++) {
            var line = lines[i].Trim();
            // A header line sets the current section; only a line in that section starting with
            // the key and " =" is replaced, so an absent key changes nothing.
            if (line.StartsWith("[")) at = line.Trim('[', ']');
            else if (at == section && line.StartsWith(key + " =")) lines[i] = $"{key} = {value}";
        }
        // Other lines are written back as read, and the reload makes the plug-in see the new
        // value.
        File.WriteAllLines(path, lines); plugin.Config.Reload();
    }

    /// <summary>The visible texts of the add-on's panel.</summary>
    public IEnumerable<string> PanelTexts() {
        var panel = hud ? hud.transform.Find("Spectator panel") : null;
        if (!panel) return Enumerable.Empty<string>();
        // Only active, non-empty texts count, with line breaks flattened into spaces.
        return panel.GetComponentsInChildren<TMP_Text>().Where(t => t.gameObject.activeInHierarchy && t.text.Length > 0).Select(t => t.text.Replace("\n", " "));
    }

    /// <summary>Players whose voice ring is more than half lit.</summary>
    public IEnumerable<string> Highlighted() {
        var panel = hud ? hud.transform.Find("Spectator panel") : null;
        if (!panel) return Enumerable.Empty<string>();
        // A ring's alpha is the smoothed voice level, so more than half means the player has been
        // speaking for a few frames. The name is the first text beside the ring, and Distinct
        // keeps one entry for a player shown on several cards.
        return panel.GetComponentsInChildren<Image>().Where(i => i.name == "Voice" && i.gameObject.activeInHierarchy && i.color.a > .5f)
            .Select(i => i.transform.parent.GetComponentsInChildren<TMP_Text>().First().text).Distinct();
    }
}

/// <summary>The game's own frame work: the vanilla spectate camera sits behind the watched player.</summary>
public sealed class GameLoop : MonoBehaviour
{
    /// <summary>
    /// Set by Scene right after the component is added.
    /// </summary>
    public Scene scene;
    /// <summary>
    /// When the local player is dead and watching someone, the camera sits 2.2 up and 3.2 back
    /// along z from them and looks at a point 1.2 above their feet.
    /// </summary>
    void LateUpdate() {
        var me = scene.me; var target = me ? me.spectatedPlayerScript : null;
        if (!me || !me.isPlayerDead || !target) return;
        var cam = scene.round.spectateCamera.transform;
        cam.position = target.transform.position + new Vector3(0, 2.2f, -3.2f);
        cam.rotation = Quaternion.LookRotation(target.transform.position + Vector3.up * 1.2f - cam.position);
    }
}
