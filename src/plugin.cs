/*
 * Runs a spectator add-on inside the game. Awake binds the settings, applies the Harmony patches
 * and hooks the render-pipeline camera events. Each LateUpdate then reads the game singletons and
 * works out whether the local player is dead and the vanilla spectate camera is live. From that it
 * routes hotkeys to the rig, poses the camera, draws the cards and ticks the chat. Any exception
 * marks the instance failed and releases the panel and camera until a different HUDManager
 * appears. The Events patches pass end-of-round data to the panel and open or close its report,
 * and Shots holds the pure easing, angle and label helpers.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Steamworks;
using UnityEngine.InputSystem;
namespace RenraDex.Watch;

/// <summary>
/// Soft dependencies only affect load order: any listed plugin that is present loads first, so the
/// conflict check in Awake can see it, but a missing one does not block loading.
/// </summary>
[BepInDependency("com.example.Advancedfeatures", BepInDependency.DependencyFlags.SoftDependency), BepInDependency("SampleModder.EnhancedSpectator", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("RENRADEX.LethalChinese", BepInDependency.DependencyFlags.SoftDependency)]
[BepInPlugin(Id, "Advanced Spectator", "1.0.3"), DefaultExecutionOrder(15000)]
public sealed class Plugin : BaseUnityPlugin {
    /// <summary>
    /// current is set only after every patch succeeds. If Awake returns early or throws, it stays
    /// null, so Update, LateUpdate, OnDestroy and the patches all do nothing for this instance.
    /// </summary>
    const string Id = "RENRADEX.AdvancedSpectator"; static Plugin current;
    /// <summary>
    /// The same rig is shared by Update, LateUpdate and the render callbacks, and it is disposed
    /// only in OnDestroy.
    /// </summary>
    readonly Rig rig = new();
    readonly Harmony patcher = new(Id);
    SpectatorChat chat;
    ConfigEntry<bool> hudOn, reportOn, chinese, pictures, cameras, chatOn, chatPopup;
    ConfigEntry<bool> autoTrackIndoors, darknessLift, indoorCutaway, foregroundBlur, localReveal;
    ConfigEntry<float> darknessStrength, firstPersonFov;
    ConfigEntry<int> followResponse;
    ConfigEntry<Key> keyTrack, keyPov, keyFilm, keyNative, keyPrev, keyNext, keyCards;
    /// <summary>
    /// host is the HUDManager the panel was built for. When the HUD instance changes, Attach
    /// releases ui and rebuilds it for the new host.
    /// </summary>
    HUDManager host; Panel ui;
    /// <summary>
    /// watching tracks whether the rig needs a Leave. roster is flipped by the cards key. next is
    /// the unscaled time of the next allowed redraw, and setting it to 0 forces a redraw on the
    /// next pass.
    /// </summary>
    bool watching, hudVisible, failed, roster = true; float next;
    /// <summary>
    /// last holds the target drawn most recently, so a change of spectated player redraws at once
    /// instead of waiting for the throttle.
    /// </summary>
    PlayerControllerB last;
    void Awake() {
        var plugins = Chainloader.PluginInfos;
        // When a conflicting plugin is loaded, the method returns before binding settings or
        // setting current, which leaves the whole plugin inert.
        if (plugins.ContainsKey("com.example.Advancedfeatures") || plugins.ContainsKey("SampleModder.EnhancedSpectator")) {
            Logger.LogWarning("Disable Advanced Features or Enhanced Spectator before running Advanced Spectator."); return;
        }
        hudOn = Config.Bind("View", "Cards", true, "Show target, crew and speaker indicators.\n[中文] （仅客户端，即时生效，默认 true）开启后死亡观战时显示左上目标卡、底部头像条、右上返航投票卡及语音高亮；关闭后隐藏自定义观战卡片。");
        reportOn = Config.Bind("View", "Report", true, "Show animated round results.\n[中文] （仅客户端，即时生效，默认 true）开启后使用自定义动态返航结算报告与印章；关闭后恢复游戏原版结算界面。");
        cameras = Config.Bind("View", "Cameras", true, "Enable custom spectator camera modes (default F1-F4).\n[中文] （仅客户端，即时生效，默认 true）开启后启用跟拍/监视、第一人称、电影多机位等自定义观战镜头；关闭后保持原版观战镜头。");
        autoTrackIndoors = Config.Bind("View", "AutoTrackIndoors", true, "Automatically enter F1 path tracking when the watched player enters a facility, until you manually pick a camera mode this life.\n[中文] （仅客户端，即时生效，默认 true）队友进入设施室内时自动切入 F1 路径跟拍；本次阵亡内只要你手动切过视角便不再自动接管。");
        darknessLift = Config.Bind("View", "DarknessLift", true, "Gentle local visibility lift inside dark facilities while spectating (affects only your spectator camera, never living players).\n[中文] （仅客户端，即时生效，默认 true）观战室内黑暗区域时为本机观战镜头提供温和暗部提亮，不影响场景灯光或存活玩家。");
        // AcceptableValueRange makes BepInEx clamp values from the config file into 0 to 2.5.
        darknessStrength = Config.Bind("View", "DarknessLiftStrength", 1.0f,
            new ConfigDescription("Intensity multiplier for spectator darkness lift (0 = off, 1 = balanced, 2.5 = bright).\n[中文] （仅客户端，即时生效，范围 0.0–2.5，默认 1.0）观战室内暗部提亮强度倍率；0 为关闭，1.0 为均衡氛围，2.5 为高亮度。",
                new AcceptableValueRange<float>(0f, 2.5f)));
        indoorCutaway = Config.Bind("View", "IndoorCutaway", true,
            "Clip foreground obstructions during indoor spectator tracking, monitoring and film shots. Disable for solid camera collision.\n[中文] 仅本机观战，即时生效，默认开启。室内跟拍、监视和电影镜头平滑穿过近处遮挡，画面边缘可能出现墙体切面。关闭后使用实体避障。");
        localReveal = Config.Bind("View", "LocalReveal", true,
            "Use a cropped secondary view around an obstructed spectator target. Disable for cheaper near clipping.\n[中文] 仅本机观战，需开启 IndoorCutaway。遮挡时额外渲染人物周围的小范围视图，保留外围墙面。关闭后回到近裁剪以降低开销。");
        foregroundBlur = Config.Bind("View", "ForegroundBlur", true,
            "Soften the foreground around an occluded indoor subject while IndoorCutaway is on.\n[中文] 室内穿透开启时，对遮挡目标周围的画面做柔焦处理。仅本机观战，即时生效，默认开启。");
        followResponse = Config.Bind("View", "FollowResponse", 1, new ConfigDescription(
            "Camera follow responsiveness: 0 = Slow, 1 = Normal, 2 = Fast.\n[中文] （仅客户端，即时生效，0=慢 / 1=标准 / 2=快，默认 1）自定义观战镜头的跟随与转向响应速度档位。",
            new AcceptableValueRange<int>(0, 2)));
        firstPersonFov = Config.Bind("View", "FirstPersonFov", 0f, new ConfigDescription(
            "Custom field of view in F2 first-person spectating (0 = keep game default, 50–110 = custom degrees).\n[中文] （仅客户端，即时生效，范围 0–110，默认 0）F2 队友第一人称观战的自定义视野角（FOV）；0 表示沿用游戏默认视野。",
            new AcceptableValueRange<float>(0f, 110f)));
        // The default depends only on whether the localization plugin is loaded at first start.
        // Once the config file holds a value, the saved value is used instead.
        chinese = Config.Bind("View", "Chinese", plugins.ContainsKey("RENRADEX.LethalChinese"), "Use Chinese labels with a compatible font.\n[中文] （仅客户端，重新进房或重启生效，默认自动检测 LethalChinese）开启后界面与提示使用简体中文标签；关闭后使用英文标签。");
        pictures = Config.Bind("View", "SteamAvatars", true, "Fetch small profile pictures.\n[中文] （仅客户端，重新进房或重启生效，默认 true）开启后在观战卡片与结算面板加载玩家 Steam 头像；关闭后不拉取头像。");
        chatOn = Config.Bind("Chat", "Enable", true, "Enable spectator chat group (protocol-compatible with Enhanced-Spectator v5).\n[中文] （仅客户端，即时生效，默认 true）开启后启用死亡观战专属文字频道（与 Enhanced-Spectator v5 协议互通）；关闭后停用观战频道。");
        chatPopup = Config.Bind("Chat", "Popup", true, "Pop up the spectator chat panel briefly when a new message arrives.\n[中文] （仅客户端，即时生效，默认 true）开启后收到新观战消息时短暂弹出聊天面板；关闭后仅在手动打开时查看。");
        keyTrack = Config.Bind("Keys", "TrackCamera", Key.F1, "Indoor tracking / fixed monitor camera mode (Unity InputSystem Key name, None to disable).\n[中文] （仅客户端，即时生效，默认 F1）切换跟拍/监视运镜模式的快捷键（使用 Unity InputSystem 键名，设为 None 禁用）。");
        keyPov = Config.Bind("Keys", "FirstPersonCamera", Key.F2, "First-person POV camera mode (None to disable).\n[中文] （仅客户端，即时生效，默认 F2）切换第一人称视角观战的快捷键（设为 None 禁用）。");
        keyFilm = Config.Bind("Keys", "CinematicCamera", Key.F3, "Cinematic camera mode with 12 styles (None to disable).\n[中文] （仅客户端，即时生效，默认 F3）切换 12 种风格电影运镜模式的快捷键（设为 None 禁用）。");
        keyNative = Config.Bind("Keys", "VanillaCamera", Key.F4, "Restore vanilla spectator camera (None to disable).\n[中文] （仅客户端，即时生效，默认 F4）恢复游戏原版观战镜头的快捷键（设为 None 禁用）。");
        keyPrev = Config.Bind("Keys", "PreviousStyle", Key.Z, "Cycle to previous tracking / cinematic style (None to disable).\n[中文] （仅客户端，即时生效，默认 Z）切换到上一个跟拍/电影运镜风格的快捷键（设为 None 禁用）。");
        keyNext = Config.Bind("Keys", "NextStyle", Key.X, "Cycle to next tracking / cinematic style (None to disable).\n[中文] （仅客户端，即时生效，默认 X）切换到下一个跟拍/电影运镜风格的快捷键（设为 None 禁用）。");
        keyCards = Config.Bind("Keys", "ToggleCrewCards", Key.Tab, "Toggle living crew cards panel (None to disable).\n[中文] （仅客户端，即时生效，默认 Tab）展开或折叠右下角存活船员卡片列表的快捷键（设为 None 禁用）。");
        // If any patch class throws, UnpatchSelf removes everything applied under this Harmony id,
        // and current is never set.
        try {
            patcher.PatchAll(typeof(Events));
            patcher.PatchAll(typeof(SpectatorChat.SubmitPatch));
            patcher.PatchAll(typeof(SpectatorChat.OpenPatch));
            patcher.PatchAll(typeof(SpectatorChat.HearPatch));
            chat = new SpectatorChat();
            current = this;
            // These handlers fire for every camera rendered through the scriptable render
            // pipeline. OnDestroy removes them, and delegate equality by target and method makes
            // that removal match.
            RenderPipelineManager.beginCameraRendering += rig.BeforeCamera;
            RenderPipelineManager.endCameraRendering += rig.AfterCamera;
            Logger.LogInfo("Advanced Spectator 1.0.3 ready.");
        } catch (System.Exception ex) { patcher.UnpatchSelf(); Logger.LogError(ex); }
    }

    // Respect the player's language preference and the currently loaded font.
    bool CanLabelChinese(HUDManager hud) {
        // Chinese labels need the option turned on and a font on the spectating text. The font
        // must also either come with the localization plugin or contain the test glyph.
        // HasCharacter here searches fallback fonts and may add the glyph to a dynamic atlas.
        if (!chinese.Value) return false;
        var font = hud && hud.spectatingPlayerText ? hud.spectatingPlayerText.font : null;
        return font && (Chainloader.PluginInfos.ContainsKey("RENRADEX.LethalChinese") || font.HasCharacter('观', true, true));
    }

    void Attach(HUDManager h) {
        // A new HUD instance gets a fresh start: the old panel is disposed and failed is cleared.
        // Until the spectating text and its font exist, ui stays null and this retries every
        // frame.
        if (!ReferenceEquals(h, host)) { Release(); host = h; failed = false; }
        if (ui == null && h && h.spectatingPlayerText && h.spectatingPlayerText.font)
            ui = new(h, CanLabelChinese(h), pictures.Value);
    }
    /// <summary>
    /// Update runs before LateUpdate in each Unity frame, so Restore always comes before that
    /// frame's Pose.
    /// </summary>
    void Update() { if (ReferenceEquals(current, this)) rig.Restore(); }
    void LateUpdate() {
        if (!ReferenceEquals(current, this)) return;
        try {
            var hud = HUDManager.Instance; var round = StartOfRound.Instance;
            var me = round ? round.localPlayerController : null;
            // In menus or while loading there is no HUD or local player. Chat still ticks with
            // nulls and an inactive state, and any panel or camera state is released.
            if (!hud || !me) { chat?.Tick(null, null, null, false, chinese.Value, chatOn.Value, chatPopup.Value); if (ui != null || watching || hudVisible) Release(); return; }
            // After a failure on the same HUD, only chat keeps running, and the camera and cards
            // stay vanilla.
            if (failed && ReferenceEquals(hud, host)) { chat?.Tick(hud, round, me, false, chinese.Value, chatOn.Value, chatPopup.Value); return; }
            // A player still in the game-over animation does not count as dead. game needs the
            // vanilla spectate camera to be active and not overridden. typing also covers an open
            // quick menu, so hotkeys stay silent while the player writes or navigates.
            bool dead = me.isPlayerDead && me.isInGameOverAnimation <= 0, game = dead && !round.overrideSpectateCamera && round.spectateCamera && round.activeCamera == round.spectateCamera, menu = me.quickMenuManager && me.quickMenuManager.isMenuOpen, typing = me.isTypingChat || menu, reporting = ui?.Reporting == true;
            // The spectator chat is active only while dead, with no menu open and no report
            // showing.
            chat?.Tick(hud, round, me, dead && !menu && !reporting, chinese.Value, chatOn.Value, chatPopup.Value);
            // A living player with no panel has nothing to animate or clean up.
            if (!dead && ui == null) return;
            Attach(hud);
            // Turning the report off closes an open custom report, which leaves the vanilla
            // results visible.
            if (!reportOn.Value) ui?.Close();
            // While alive or while the report shows, the custom camera is left and the cards are
            // hidden, each only once thanks to the flags. The panel keeps animating.
            if (!dead || ui?.Reporting == true) {
                if (watching) { rig.Leave(); watching = false; }
                if (hudVisible) { ui?.Hide(); hudVisible = false; last = null; next = 0; }
                ui?.Animate(typing); return;
            }
            // The key map is rebuilt every frame, so rebinding a key in the config takes effect
            // without a restart.
            var keys = new KeyMap(keyTrack.Value, keyPov.Value, keyFilm.Value, keyNative.Value, keyPrev.Value, keyNext.Value, keyCards.Value);
            var kb = Keyboard.current;
            if (!typing && kb != null && UnityEngine.Application.isFocused) {
                // A true result from rig.Input means the camera state changed. Clearing next makes
                // the hint caption refresh this same frame.
                if (game && cameras.Value && rig.Input(kb, Mouse.current, keys)) next = 0;
                if (Rig.Pressed(kb, keys.ToggleCards)) { roster = !roster; next = 0; }
            }
            // Outside the vanilla spectate camera there is no target, which makes the rig leave
            // and the cards draw with no watched player.
            var target = game ? me.spectatedPlayerScript : null;
            // Settings are pushed to the rig every frame so that config edits apply immediately.
            rig.Configure(autoTrackIndoors.Value, darknessLift.Value,
                darknessStrength.Value, followResponse.Value, firstPersonFov.Value,
                indoorCutaway.Value, foregroundBlur.Value, localReveal.Value);
            if (game && cameras.Value && target != null) { watching = true; rig.Pose(round, target); }
            else if (watching) { rig.Leave(); watching = false; }
            // Light sync runs even when camera modes are off or there is no target, with game
            // telling it which case applies.
            rig.SyncLightTarget(round, target, game);
            if (ui == null) return;
            ui.SuppressVanillaReport();
            // Hiding happens once. next is reset so the cards redraw as soon as they are allowed
            // again.
            if (!hudOn.Value || menu) {
                if (hudVisible) { ui.Hide(); hudVisible = false; next = 0; }
                return;
            } hudVisible = true;
            // Redraws are throttled to one per 0.08 s, about 12 per second. For example, drawing
            // at 10.00 s sets next to 10.08, so frames at 10.03 and 10.06 skip drawing unless the
            // target changes.
            if (UnityEngine.Time.unscaledTime >= next || target != last) {
                // A key bound to None gives an empty label, which also blanks the fallback hint.
                // Otherwise the key is shortened, so Digit1 becomes "1".
                string toggleKey = keys.ToggleCards == Key.None ? "" : Shots.FormatKeyName(keys.ToggleCards.ToString());
                string hint = game && cameras.Value ? rig.Caption(CanLabelChinese(hud), keys) : (toggleKey.Length > 0 ? (CanLabelChinese(hud) ? $"{toggleKey} 卡片" : $"{toggleKey} Cards") : "");
                ui.Draw(round, me, target, roster, hint, toggleKey);
                next = UnityEngine.Time.unscaledTime + .08f; last = target;
            }
            // Voice highlighting is not throttled. It runs every frame with unscaled delta time,
            // so pausing or time scaling does not slow it.
            ui.TickVoice(round, me, target, UnityEngine.Time.unscaledDeltaTime);
        } catch (System.Exception ex) { Fail(ex); }
    }
    /// <summary>
    /// Failing releases the camera and panel, and failed keeps them released until the HUD instance
    /// changes.
    /// </summary>
    void Fail(System.Exception ex) { failed = true; Release(); Logger.LogError("Restoring game UI after spectator error. " + ex); }
    /// <summary>
    /// Leave is called even when not watching. The panel is disposed and dropped, so the next
    /// Attach builds a new one.
    /// </summary>
    void Release() { rig.Leave(); watching = hudVisible = false; last = null; next = 0; ui?.Dispose(); ui = null; }
    void OnDestroy() {
        if (!ReferenceEquals(current, this)) return;
        current = null;
        // These are the same method groups added in Awake, so the unsubscribe matches the
        // subscribe.
        RenderPipelineManager.beginCameraRendering -= rig.BeforeCamera;
        RenderPipelineManager.endCameraRendering -= rig.AfterCamera;
        rig.Dispose(); chat?.Dispose(); chat = null; patcher.UnpatchSelf(); Release();
    }
    [HarmonyPatch] static class Events {
        [HarmonyPostfix, HarmonyPatch(typeof(HUDManager), nameof(HUDManager.FillEndGameStats))]
        static void Stats(HUDManager __instance, EndOfGameStats stats, int scrapCollected) {
            if (!current || current.failed || !current.reportOn.Value) return;
            try { current.Attach(__instance); current.ui?.Snapshot(stats, scrapCollected); }
            catch (System.Exception ex) { current.Fail(ex); }
        }
        [HarmonyPrefix, HarmonyPatch(typeof(Animator), "SetTrigger", new[] { typeof(string) })]
        static void Cue(Animator __instance, string __0) {
            if (__0 != "displayStats" && __0 != "displayStatsChallenge") return;
            if (!current || current.ui == null || !current.reportOn.Value || !current.host || current.host.endgameStatsAnimator != __instance) return;
            try { current.ui.Open(); } catch (System.Exception ex) { current.Fail(ex); }
        }
        [HarmonyPostfix, HarmonyPatch(typeof(HUDManager), nameof(HUDManager.ApplyPenalty))]
        static void Fine() { if (current && current.ui != null) current.ui.Fine = true; }
        [HarmonyPostfix, HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.PassTimeToNextDay))]
        static void Close() { if (current) current.ui?.Close(); }
        [HarmonyPostfix, HarmonyPatch(typeof(HUDManager), nameof(HUDManager.HideHUD))]
        static void Unhide(bool hide) { if (!hide && current) current.ui?.Close(); }
    }
}

/// <summary>
/// Stateless math and text helpers used for camera motion, layout and labels. None of them touches
/// Unity objects.
/// </summary>
static class Shots {
    internal const float ArrivalDuration = 1.55f;
    /// <summary>
    /// Returns true when at least two of the three extents are under 0.38. For example, (0.2, 0.3,
    /// 1.0) gives true and (0.2, 0.5, 1.0) gives false.
    /// </summary>
    internal static bool Slender(float x, float y, float z)
        => ((x < .38f ? 1 : 0) + (y < .38f ? 1 : 0) + (z < .38f ? 1 : 0)) >= 2;
    internal static float ArrivalWeight(float elapsed) {
        // Both branches equal SmootherStep(1 − u), so the weight falls smoothly from 1 at 0 s
        // through 0.5 at 0.775 s to 0 at 1.55 s.
        var u = Unit(elapsed / ArrivalDuration);
        return u < .5f ? 1 - SmootherStep(u) : SmootherStep(1 - u);
    }
    internal static float IndoorBlendSeconds(float minimum, float degrees, float travel = 0) {
        // Allows 1.25 s per 135° of turn or per 10 units of travel, whichever is larger, with
        // minimum as the floor. For example, minimum 0.4, 90° and travel 20 give max(0.67, 2) ×
        // 1.25 = 2.5 s.
        return System.Math.Max(minimum, 1.25f * System.Math.Max(degrees / 135f, travel / 10f));
    }
    internal static float BoomTurn(float delta, float speed, float dt) {
        // The turn budget is 112°/s at speed 3 or below, rising to 170°/s at 7 or above. At speed
        // 5 and dt 0.02 that is 141 × 0.02 = 2.82° for the frame. A negative dt gives a zero
        // budget.
        var budget = (112 + 58 * Unit((speed - 3) / 4)) * System.Math.Max(0, dt);
        return System.Math.Clamp(delta, -budget, budget);
    }
    internal static float FollowPanRate(float speed, float urgency) {
        // The resting rate eases from 15 at speed 3.5 to 11 at speed 7, and urgency blends it
        // toward 27. For example, speed 7 and urgency 0.5 give 11 + 16 × 0.5 = 19.
        var rest = 15 - 4 * SmootherStep((speed - 3.5f) / 3.5f);
        return rest + (27 - rest) * Unit(urgency);
    }
    internal static float StationTravel(float t) {
        // The curve is symmetric: a cubic start over the first 0.2, linear through the middle,
        // then mirrored. Dividing by 0.8 keeps 0→0, 0.5→0.5 and 1→1, and the pieces meet at 0.1
        // when local is 0.2. For example, t 0.1 gives 0.0234.
        t = Unit(t);
        bool mirror = t > .5f;
        float local = mirror ? 1 - t : t, zone = local / .2f;
        float eased = (local < .2f ? .2f * zone * zone * zone * (1 - .5f * zone) : local - .1f) / .8f;
        return mirror ? 1 - eased : eased;
    }
    /// <summary>
    /// Wraps in both directions for a positive count. For example, Cycle(0, −1, 12) is 11.
    /// </summary>
    internal static int Cycle(int value, int delta, int count) => ((value + delta) % count + count) % count;
    /// <summary>
    /// Seven entries need 2 columns and fifteen need 3, while more than 21 stay at 4.
    /// </summary>
    internal static int Columns(int n) => n <= 6 ? 1 : (n <= 14 ? 2 : (n <= 21 ? 3 : 4));
    internal static float Unit(float t) => System.Math.Max(0, System.Math.Min(1, t));
    /// <summary>
    /// A cubic ease-out, so 0.5 maps to 0.875.
    /// </summary>
    internal static float Pop(float t) => 1 - System.MathF.Pow(1 - Unit(t), 3);
    internal static float SmootherStep(float t) { t = Unit(t); return t * t * t * (t * (t * 6 - 15) + 10); }
    /// <summary>
    /// A linear ramp from 0 at 6.92 s to 1 at 7.24 s, clamped outside that window.
    /// </summary>
    internal static float GradeTime(float seconds) => Unit((seconds - 6.92f) / .32f);
    internal static float ClampZoom(float current, float scrollDelta, float min = .7f, float max = 1.8f) {
        float value = System.Math.Clamp(current, min, max);
        // A near-zero scroll only re-clamps the value.
        if (System.MathF.Abs(scrollDelta) < .01f) return value;
        // Scrolling up zooms in. For example, 1.0 with a positive delta becomes 0.9, rounded to
        // hundredths so repeated steps do not drift.
        float step = scrollDelta > 0 ? -.1f : .1f;
        return System.Math.Clamp(System.MathF.Round((value + step) * 100f) / 100f, min, max);
    }
    // Asymmetric follow: snap in aggressively (close the gap) but ease out gently.
    internal static float AsymmetricAlpha(float currentDist, float targetDist, float dt,
        float pullInRate = 30f, float easeOutRate = 3.4f) {
        float d = System.Math.Max(0f, dt);
        float rate = targetDist < currentDist ? pullInRate : easeOutRate;
        // The blend depends on dt, so it stays the same at any frame rate. At dt 0.016 it is about
        // 0.38 when pulling in and 0.053 when easing out.
        return 1f - System.MathF.Exp(-d * rate);
    }
    // Shortest-arc angle interpolation.
    internal static float SmoothAngleDelta(float current, float target, float dt, float rate) {
        // The delta is wrapped into −180 to 180. For example, current 350 and target 10 give +20,
        // and the result is 370, because the return value is not re-wrapped to 0–360.
        float delta = ((target - current + 540f) % 360f + 360f) % 360f - 180f;
        float blend = 1f - System.MathF.Exp(-System.Math.Max(0f, dt) * System.Math.Max(0f, rate));
        return current + delta * blend;
    }
    // Zone-aware follow distance multiplier (farther outside, closer inside).
    internal static float ContextScale(bool inside, bool inShip, bool inVehicle) {
        // Vehicle is checked first, so it wins over the ship and indoor flags.
        if (inVehicle) return 1.55f;
        if (inShip) return 0.72f;
        if (inside) return 1f;
        return 1.35f; // outdoors
    }
    internal static float ClampPitchJump(float currentPitch, float targetPitch, float maxStepDeg) {
        float delta = ((targetPitch - currentPitch + 540f) % 360f + 360f) % 360f - 180f;
        // The sign of maxStepDeg is ignored, and the wrap matches SmoothAngleDelta.
        delta = System.Math.Clamp(delta, -System.Math.Abs(maxStepDeg), System.Math.Abs(maxStepDeg));
        return currentPitch + delta;
    }
    internal static float TrailBlendWeight(float dist, float minDist = .6f, float maxDist = 1.5f) {
        // When the range is empty, the weight becomes a hard step at maxDist.
        if (maxDist <= minDist) return dist >= maxDist ? 1f : 0f;
        return SmootherStep((dist - minDist) / (maxDist - minDist));
    }
    // Time-based damped spring for craft-grade smooth motion.
    internal static float SpringDamp(float current, float target, ref float velocity, float dt, float response) {
        // This is a critically damped spring step in closed form. dt is capped at 0.1 so a long
        // hitch cannot overshoot, and response has a floor of 0.04, which caps omega at 50. The
        // caller must keep velocity between frames.
        float step = System.Math.Clamp(dt, 0f, .1f);
        if (step <= 0f) return current;
        float omega = 2f / System.Math.Max(.04f, response);
        float x = current - target, temp = (velocity + omega * x) * step, decay = System.MathF.Exp(-omega * step);
        velocity = (velocity - omega * temp) * decay;
        return target + (x + temp) * decay;
    }
    // Dynamic framing distance and height offsets based on subject posture.
    internal static (float scale, float heightOffset) PostureFramingScale(bool sprinting, bool crouching) {
        // Crouching is checked first, so a crouching sprinter gets the crouch framing.
        if (crouching) return (.76f, -.24f);
        if (sprinting) return (1.18f, .12f);
        return (1, 0);
    }
    // User-selectable response speed strength (Slow / Normal / Fast).
    internal static float ResponseMultiplier(int tier) => tier switch { <= 0 => .65f, >= 2 => 1.45f, _ => 1f };
    // Smooth up-blending of world-up to prevent hard horizon reset flicker on vertical target movement.
    internal static (float yaw, float pitch, float roll) UprightLookAngles(float curYaw, float curPitch, float curRoll,
        float dx, float dy, float dz, float dt, float response, float maxDegPerSec) {
        // Aims from the current angles toward direction (dx, dy, dz). A zero direction or a zero
        // dt returns the angles unchanged.
        float step = System.Math.Clamp(dt, 0f, .1f), distance = dx * dx + dy * dy + dz * dz;
        if (step <= 0f || distance < 1e-6f) return (curYaw, curPitch, curRoll);
        float inverseDistance = 1f / System.MathF.Sqrt(distance), normalizedX = dx * inverseDistance, normalizedY = dy * inverseDistance, normalizedZ = dz * inverseDistance;
        float horizontal = System.MathF.Sqrt(normalizedX * normalizedX + normalizedZ * normalizedZ);
        // Uses Unity's yaw convention, atan2(x, z). A straight-up or straight-down direction keeps
        // the current yaw. Pitch is the negated elevation, clamped to ±84°.
        float targetYaw = horizontal > .0001f ? System.MathF.Atan2(normalizedX, normalizedZ) * 57.295776f : curYaw;
        float targetPitch = System.Math.Clamp(-System.MathF.Atan2(normalizedY, horizontal) * 57.295776f, -84f, 84f);
        float yawDelta = ((targetYaw - curYaw + 540f) % 360f + 360f) % 360f - 180f, pitchDelta = targetPitch - curPitch, rollDelta = -curRoll;
        float blend = 1f - System.MathF.Exp(-step / System.Math.Max(.03f, response));
        float stepYaw = yawDelta * blend;
        float stepPitch = pitchDelta * blend;
        // Roll always heads to 0 and blends 1.5 times faster than yaw and pitch, capped at a full
        // step.
        float stepRoll = rollDelta * System.MathF.Min(1f, blend * 1.5f);
        // The combined step is capped at maxDegPerSec × dt, with a floor of 15°/s, and scaling all
        // three components keeps the turn direction. For example, 90°/s at dt 0.02 allows 1.8° per
        // frame.
        float maximum = System.Math.Max(15f, maxDegPerSec) * step, magnitude = System.MathF.Sqrt(stepYaw * stepYaw + stepPitch * stepPitch + stepRoll * stepRoll);
        if (magnitude > maximum) { float scale = maximum / magnitude; stepYaw *= scale; stepPitch *= scale; stepRoll *= scale; }
        return (curYaw + stepYaw, System.Math.Clamp(curPitch + stepPitch, -84f, 84f), curRoll + stepRoll);
    }
    internal static string FormatKeyName(string name) {
        // Empty or None both show as "-".
        if (string.IsNullOrWhiteSpace(name) || name == "None") return "-";
        // Digit1 becomes "1" and Numpad5 becomes "Num5". NumpadEnter is longer than 7 characters,
        // so it passes to the switch and becomes "Enter".
        if (name.StartsWith("Digit", System.StringComparison.Ordinal) && name.Length == 6) return name.Substring(5);
        if (name.StartsWith("Numpad", System.StringComparison.Ordinal) && name.Length == 7) return "Num" + name.Substring(6);
        return name switch {
            "LeftArrow" => "←",
            "RightArrow" => "→",
            "UpArrow" => "↑",
            "DownArrow" => "↓",
            "LeftBracket" => "[",
            "RightBracket" => "]",
            "Comma" => ",",
            "Period" => ".",
            "Slash" => "/",
            "Backslash" => "\\",
            "Semicolon" => ";",
            "Quote" => "'",
            "Minus" => "-",
            "Equals" => "=",
            "Backquote" => "`",
            "Escape" => "Esc",
            "Backspace" => "Bksp",
            "NumpadEnter" => "Enter",
            "LeftShift" => "LShift",
            "RightShift" => "RShift",
            "LeftCtrl" => "LCtrl",
            "RightCtrl" => "RCtrl",
            "LeftAlt" => "LAlt",
            "RightAlt" => "RAlt",
            _ => name
        };
    }
    // Zero-allocation looping elliptical Lissajous orbital railways for stationary cinematic shots.
    internal static (float x, float y, float z) Rail(int index, float seconds) {
        // The phase advances π/12 radians per second, so each moving rail loops every 24 s.
        // Indices 3 and 10 are fixed points, and any other index outside 0–10 takes the last
        // entry.
        float phase = seconds * .2617994f, s = System.MathF.Sin(phase), c = System.MathF.Cos(phase);
        return index switch {
            0 => (3.2f * s, 1.8f + .6f * s, -3.2f * c),
            1 => (2.7f, 1.25f + .2f * c, 2f * s),
            2 => (-2.7f, 1.55f - .3f * c, -2f * s),
            3 => (.48f, 1.65f, -1.85f),
            4 => (.75f * s, 1.45f, 3.3f + .5f * c),
            5 => (1.2f * s, 3.9f + 2.4f * c, -3.7f),
            6 => (3.8f * c, 4.5f, 3.8f * s),
            7 => (s * 1.8f, .42f, -2.2f - .7f * c),
            8 => (-.55f, 1.36f, 2.6f + 1.35f * c),
            9 => (3.1f * s, 1.7f + s, -2.2f - System.Math.Abs(c)),
            10 => (0, 1.28f, -4.4f),
            _ => (0, 1.55f, -2.6f)
        };
    }
}
