/*
 * One test a job, each through the plug-in as the loader adds it on the stand-in frame loop, with
 * the example's round.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using RenraDex.Watch;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// xUnit makes a new instance for each test and calls Dispose after it, so Frames.Clear runs after
/// every test as well as at each Start; the assembly attribute above keeps tests from running in
/// parallel, since Frames and the log lines are shared.
/// </summary>
public sealed class Jobs : System.IDisposable
{
    /// <summary>
    /// logStart is the count of shared log lines when the current scene began, so Log sees only
    /// what that scene wrote.
    /// </summary>
    Scene scene; int logStart;
    /// <summary>
    /// Builds each scene in a fresh temporary folder. The names in loaded go to Scene, and the
    /// conflict test passes another plug-in's name this way. Two frames run so the plug-in has
    /// started before the test acts. A test may call Start twice, and the second call replaces the
    /// first scene.
    /// </summary>
    void Start(params string[] loaded) {
        Frames.Clear(); logStart = ManualLogSource.Lines.Count;
        scene = new Scene(Directory.CreateTempSubdirectory().FullName, loaded); scene.Frames(2);
    }
    public void Dispose() => Frames.Clear();
    IEnumerable<string> Log => ManualLogSource.Lines.Skip(logStart);
    /// <summary>
    /// Texts are joined with " | ", so one assertion can check neighbouring texts, as in "Alice |
    /// HP 100 · Outside".
    /// </summary>
    string Panel => string.Join(" | ", scene.PanelTexts());
    /// <summary>Writes a setting, then gives the game a new HUD so the panel is built again.</summary>
    void Rebuild(string key, string value) { scene.Set("View", key, value); scene.BuildHud(); scene.Frames(1); }

    /// <summary>
    /// Checks the first load: the ready line, the key binding written to the config file, and
    /// Harmony patches under the plug-in's id. A second Start that names a conflicting plug-in must
    /// then log a warning, skip the ready line, and build no panel even after a death.
    /// </summary>
    [Fact]
    public void LoadBindsClampsPatchesAndStaysInertBesideAConflict() {
        Start();
        Assert.Contains("[Info] Advanced Spectator 1.0.3 ready.", Log);
        Assert.Contains("ToggleCrewCards = Tab", File.ReadAllText(scene.plugin.Config.ConfigFilePath));
        Assert.True(Harmony.HasAnyPatches("RENRADEX.AdvancedSpectator"));
        scene.Set("View", "DarknessLiftStrength", "9");
        // Bind returns the entry already bound, so the default 1 is not used and the stored 9
        // reads back as 2.5.
        Assert.Equal(2.5f, scene.plugin.Config.Bind("View", "DarknessLiftStrength", 1f, "").Value);
        Start("SampleModder.EnhancedSpectator");
        Assert.DoesNotContain(Log, l => l.Contains("ready"));
        Assert.Contains(Log, l => l.StartsWith("[Warning] Disable Advanced Features"));
        // Five frames after the death give the inert plug-in time to build anything, yet the panel
        // must stay empty.
        scene.Kill(); scene.Frames(5);
        Assert.Empty(scene.PanelTexts());
    }

    /// <summary>
    /// F1 starts the tracking shot and moves the camera off the vanilla spot, and F2 gives first
    /// person. X changes the F3 style and Z undoes it. F4 returns the camera to the vanilla
    /// position, with the panel back on F1 Track.
    /// </summary>
    [Fact]
    public void HotkeysSwitchPerspectiveAndStyleAndMoveTheCamera() {
        Start(); scene.Kill(); scene.Frames(10);
        var vanilla = scene.shotPosition;
        scene.Press(Key.F1); scene.Frames(30);
        Assert.Contains("Track", Panel); Assert.NotEqual(vanilla, scene.shotPosition);
        scene.Press(Key.F2); scene.Frames(30);
        Assert.Contains("First person", Panel);
        // A press counts only in the next frame, so style is read before F3 takes effect, and F3
        // and X are both seen in the same frame on the next line; Z then brings back this text.
        scene.Press(Key.F3); var style = scene.PanelTexts().First(t => t.StartsWith("F3"));
        scene.Press(Key.X); scene.Frames(2);
        Assert.NotEqual(style, scene.PanelTexts().First(t => t.StartsWith("F3")));
        scene.Press(Key.Z); scene.Frames(2);
        Assert.Equal(style, scene.PanelTexts().First(t => t.StartsWith("F3")));
        scene.Press(Key.F4); scene.Frames(120);
        Assert.Contains("F1 Track", Panel); Assert.Equal(vanilla, scene.shotPosition);
    }

    /// <summary>
    /// Indoors, the fill light comes on at 48 with the default strength of 1, and Alice's night
    /// vision is enabled. Strength 2 gives 96, so the intensity scales with the setting. Moving
    /// outside turns the fill off.
    /// </summary>
    [Fact]
    public void DarknessLiftLightsOnlyTheSpectateCameraIndoors() {
        Start(); scene.Move(scene.Find("Alice"), "inside"); scene.Kill(); scene.Frames(30);
        Assert.True(scene.fillOn); Assert.Equal(48f, scene.fillIntensity);
        Assert.True(scene.Find("Alice").nightVision.enabled);
        scene.Set("View", "DarknessLiftStrength", "2"); scene.Frames(2);
        Assert.Equal(96f, scene.fillIntensity);
        scene.Move(scene.Find("Alice"), "outside"); scene.Frames(30);
        Assert.False(scene.fillOn);
    }

    /// <summary>
    /// Before any obstruction the foreground veil is either absent or nearly transparent; after
    /// Obstruct it must exist and show. !veil uses Unity's null check on Transform, which also
    /// treats destroyed objects as missing.
    /// </summary>
    [Fact]
    public void AnObstructionIndoorsSoftensTheForeground() {
        Start(); scene.Move(scene.Find("Alice"), "inside"); scene.Frames(30); scene.Kill(); scene.Frames(60);
        var veil = scene.hud.playerScreenTexture.transform.Find("Spectator foreground");
        Assert.True(!veil || veil.GetComponent<UnityEngine.UI.RawImage>().canvasRenderer.GetAlpha() < .01f);
        scene.Obstruct(); scene.Frames(60);
        veil = scene.hud.playerScreenTexture.transform.Find("Spectator foreground");
        Assert.True(veil && veil.GetComponent<UnityEngine.UI.RawImage>().canvasRenderer.GetAlpha() > .01f);
    }

    /// <summary>
    /// The first card is the spectated player, Alice, followed by a crew header with a count of 3
    /// and the Tab hint. Tab folds the list, so nothing follows the header. A speaking crew member
    /// is highlighted within 20 frames, and the highlight clears within 30 frames after they stop.
    /// </summary>
    [Fact]
    public void CardsShowNamesFoldTheCrewAndLightTheSpeaker() {
        Start(); scene.Kill(); scene.Frames(2);
        Assert.StartsWith("Alice | HP 100 · Outside", Panel);
        Assert.Contains("▾ Crew 3 [Tab] | Alice", Panel);
        scene.Press(Key.Tab); scene.Frames(6);
        Assert.Contains("▸ Crew 3 [Tab]", Panel); Assert.EndsWith("[Tab]", Panel);
        scene.Find("Bao").voicePlayerState.IsSpeaking = true; scene.Frames(20);
        Assert.Equal(new[] { "Bao" }, scene.Highlighted());
        scene.Find("Bao").voicePlayerState.IsSpeaking = false; scene.Frames(30);
        Assert.Empty(scene.Highlighted());
    }

    /// <summary>
    /// The report opens on the results cue with scrap 420 of 900, one death and grade B, while the
    /// game's own stats stay hidden. It marks the fine once a penalty applies and closes on the
    /// next day. With Report off, neither a round end nor a direct displayStats trigger opens it.
    /// </summary>
    [Fact]
    public void ReportOpensOnTheResultsCueTakesTheFineAndClosesNextDay() {
        Start(); scene.Kill(); scene.Frames(2);
        scene.EndRound(420); scene.Frames(480);
        Assert.Contains("Round results | Scrap collected 420 / 900 | Deaths 1 | B", Panel);
        Assert.DoesNotContain("FINED", Panel);
        Assert.False(scene.hud.endgameStatsAnimator.gameObject.activeSelf);
        scene.hud.ApplyPenalty(1, 0); scene.Frames(60);
        Assert.Contains("FINED", Panel);
        scene.NextDay(); scene.Frames(2);
        Assert.DoesNotContain("Round results", Panel);
        Assert.True(scene.hud.endgameStatsAnimator.gameObject.activeSelf);
        scene.Set("View", "Report", "false"); scene.Kill(); scene.Frames(2);
        scene.EndRound(420); scene.Frames(60);
        Assert.DoesNotContain("Round results", Panel);
        Assert.True(scene.hud.endgameStatsAnimator.gameObject.activeSelf);
        scene.Set("View", "Report", "true"); scene.NextDay(); scene.Kill(); scene.Frames(2);
        // Stats are filled with the report on, then it is switched off before the cue fires, and
        // no frames run before the assertion.
        scene.hud.FillEndGameStats(new EndOfGameStats(), 420); scene.Set("View", "Report", "false");
        scene.hud.endgameStatsAnimator.SetTrigger("displayStats");
        Assert.DoesNotContain("Round results", Panel);
    }

    /// <summary>
    /// The local player and Bao are both dead. A typed line is trimmed, wrapped in noparse, shown
    /// as from You and sent to client 2 alone, and the chat field closes.
    /// </summary>
    [Fact]
    public void ChatRelaysDeadLinesToTheDeadOnly() {
        Start(); scene.Kill(); scene.Find("Bao").isPlayerDead = true; scene.Frames(2);
        var sent = scene.net.CustomMessagingManager.Sent;
        scene.Type("  hello <b>there</b> "); scene.Frames(1);
        Assert.Equal("<color=#A6A6A6>[Spectators] <noparse>You</noparse></color> <noparse>hello <b>there</b></noparse>", scene.hud.chatText.text);
        Assert.Equal(new ulong[] { 2 }, sent.Select(m => m.client));
        Assert.False(scene.me.isTypingChat);
        // A line typed one frame after the last is dropped. After 30 frames, a slash command and a
        // blank line are not sent either, so still only one message has gone out.
        scene.Type("too soon"); scene.Frames(30);
        scene.Type("/help"); scene.Type("   "); scene.Frames(1);
        Assert.Single(sent); Assert.DoesNotContain("too soon", scene.hud.chatText.text);
        // A request from living Alice is ignored, while Bao's line is shown and relayed, making
        // two sent messages.
        scene.FromClient(scene.Find("Alice"), ChatProtocol.Kind.ChatRequest, "alive"); scene.Frames(1);
        scene.FromClient(scene.Find("Bao"), ChatProtocol.Kind.ChatRequest, "from bao"); scene.Frames(1);
        Assert.Equal(2, sent.Count); Assert.DoesNotContain("alive", scene.hud.chatText.text);
        Assert.EndsWith("<noparse>Bao</noparse></color> <noparse>from bao</noparse>", scene.hud.chatText.text);
        // Once revived, the local player's typing uses the game's own chat format, and a spectator
        // line added afterwards does not land at the end of the text.
        scene.Revive(scene.me); scene.Frames(1);
        scene.Type("living line"); scene.hud.AddChatMessage("<color=#A6A6A6>[Spectators] x</color> y");
        Assert.EndsWith("<color=#FF0000>You</color>: <color=#FFFF00>'living line'</color>", scene.hud.chatText.text);
    }

    /// <summary>
    /// A death asks Steam for four avatars and shows them as textures 32 pixels wide. With
    /// SteamAvatars off on a rebuilt HUD, ten frames ask for none.
    /// </summary>
    [Fact]
    public void AvatarsAreAskedForOnlyWithPicturesOn() {
        Start(); int asked = Steamworks.SteamFriends.Asked;
        scene.Kill(); scene.Frames(2);
        Assert.Equal(asked + 4, Steamworks.SteamFriends.Asked);
        var avatar = scene.hud.GetComponentsInChildren<UnityEngine.UI.RawImage>().First(i => i.name == "Avatar").texture as Texture2D;
        Assert.Equal(32, avatar.width);
        Rebuild("SteamAvatars", "false"); asked = Steamworks.SteamFriends.Asked; scene.Frames(10);
        Assert.Equal(asked, Steamworks.SteamFriends.Asked);
    }

    /// <summary>
    /// With Chinese on, several panel labels appear in their Chinese forms and no text contains
    /// Crew.
    /// </summary>
    [Fact]
    public void ChineseLabelsReplaceEveryEnglishLabel() {
        Start(); Rebuild("Chinese", "true"); scene.Kill(); scene.Frames(2);
        Assert.Contains("生命 100 · 室外 · 0 磅", Panel); Assert.Contains("返航投票", Panel); Assert.Contains("Tab 卡片", Panel); Assert.Contains("存活船员", Panel);
        Assert.DoesNotContain("Crew", Panel);
    }

    /// <summary>
    /// Nulling statsUIElements makes the round end fail. The plug-in then logs an error, clears its
    /// panel and stops moving the camera, so F1 leaves the shot at the spectate camera's position.
    /// Only a new HUD brings the cards back.
    /// </summary>
    [Fact]
    public void AnErrorReleasesCameraAndCardsUntilANewHud() {
        Start(); scene.Kill(); scene.Press(Key.F1); scene.Frames(30);
        scene.hud.statsUIElements = null; scene.EndRound(100); scene.Frames(30);
        Assert.Contains(Log, l => l.StartsWith("[Error] Restoring game UI after spectator error."));
        Assert.Empty(scene.PanelTexts());
        var vanilla = scene.round.spectateCamera.transform.position; scene.Press(Key.F1); scene.Frames(30);
        Assert.Equal(vanilla, scene.shotPosition);
        scene.BuildHud(); scene.Frames(2);
        Assert.Contains("Alice", Panel);
    }
}
