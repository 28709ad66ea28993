/*
 * The spectator cards and the end-of-round report, built as a canvas under the HUD with the font
 * of the spectating text. Draw fills the top-left card of the watched player, the bottom strip
 * with one avatar per player, the top-right ship-leave vote card, the hint caption and the
 * bottom-right cards of the living crew, which fold down to their header. TickVoice eases a ring
 * around whoever speaks. Snapshot keeps the round's figures, Open starts the report while the
 * game's own results screen stays hidden, Animate counts the scrap up and drops the stamps, and
 * Close gives the HUD back as it was. Steam avatars are asked for only when pictures are on.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using GameNetcodeStuff;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace RenraDex.Watch;

internal sealed class Panel {
    static readonly Color Speaking = new(.35f, 1f, .5f), Plain = new(.92f, .92f, .92f), Gone = new(.55f, .55f, .55f), Backing = new(0f, 0f, 0f, .55f);
    readonly HUDManager hud; readonly bool chinese, pictures; readonly TMP_FontAsset font;
    readonly GameObject root, cards, targetCard, crewCards, report, fineStamp;
    readonly Transform strip;
    readonly TextMeshProUGUI targetName, targetDetail, vote, hint, crewHeader, title, scrap, deaths, stamp, fine;
    readonly Image targetRing;
    /// <summary>
    /// Pools reused by each Draw; a slot past the current count is switched off.
    /// </summary>
    readonly List<Slot> slots = new(), crew = new(), rows = new();
    /// <summary>
    /// voice holds each player's smoothed highlight from 0 to 1.
    /// </summary>
    readonly Dictionary<PlayerControllerB, float> voice = new();
    readonly Dictionary<ulong, Task<Steamworks.Data.Image?>> asked = new();
    readonly Dictionary<ulong, Texture2D> avatars = new();
    /// <summary>
    /// The snapshot: one line per player that took part, the scrap and the grade letter.
    /// </summary>
    readonly List<(string name, ulong steamId, bool dead, string note)> crewAtEnd = new();
    bool snapped, suppressed, vanillaWasActive; int collected, deathCount; float total, elapsed; string grade = "";
    internal bool Reporting { get; private set; }
    internal bool Fine { get; set; }

    sealed class Slot { internal GameObject item; internal RawImage picture; internal Image ring; internal TextMeshProUGUI label, detail; internal PlayerControllerB player; }

    internal Panel(HUDManager hud, bool chinese, bool pictures) {
        this.hud = hud; this.chinese = chinese; this.pictures = pictures; font = hud.spectatingPlayerText.font;
        root = new GameObject("Spectator panel", typeof(RectTransform)); root.transform.SetParent(hud.transform, false);
        var canvas = root.AddComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 50;
        root.AddComponent<CanvasScaler>().referenceResolution = new Vector2(1920, 1080);
        Stretch(root.transform);
        cards = Box(root.transform, "Cards", Vector2.zero, Vector2.zero, Vector2.zero, false); Stretch(cards.transform);
        targetCard = Box(cards.transform, "Target", new Vector2(0, 1), new Vector2(24, -24), new Vector2(360, 96), true);
        targetRing = Ring(targetCard.transform);
        targetName = Text(targetCard.transform, "Name", 30, TextAlignmentOptions.TopLeft, new Vector2(14, -8), new Vector2(330, 40));
        targetDetail = Text(targetCard.transform, "Detail", 20, TextAlignmentOptions.TopLeft, new Vector2(14, -52), new Vector2(330, 34));
        strip = Box(cards.transform, "Strip", new Vector2(.5f, 0), new Vector2(0, 20), new Vector2(900, 92), false).transform;
        vote = Text(Box(cards.transform, "Vote", new Vector2(1, 1), new Vector2(-24, -24), new Vector2(280, 64), true).transform, "Votes", 22, TextAlignmentOptions.Center, new Vector2(10, -6), new Vector2(260, 52));
        hint = Text(cards.transform, "Hint", 20, TextAlignmentOptions.Bottom, new Vector2(0, 124), new Vector2(900, 30), new Vector2(.5f, 0));
        var crewRoot = Box(cards.transform, "Crew", new Vector2(1, 0), new Vector2(-24, 24), new Vector2(240, 30), false);
        crewHeader = Text(crewRoot.transform, "Header", 20, TextAlignmentOptions.BottomRight, Vector2.zero, new Vector2(240, 30), new Vector2(1, 0));
        crewCards = Box(crewRoot.transform, "Cards", new Vector2(1, 0), new Vector2(0, 36), Vector2.zero, false);
        report = Box(root.transform, "Report", new Vector2(.5f, .5f), Vector2.zero, new Vector2(960, 640), true);
        report.AddComponent<CanvasGroup>();
        title = Text(report.transform, "Title", 40, TextAlignmentOptions.Top, new Vector2(0, -20), new Vector2(900, 56), new Vector2(.5f, 1));
        scrap = Text(report.transform, "Scrap", 28, TextAlignmentOptions.BottomLeft, new Vector2(40, 70), new Vector2(600, 40), Vector2.zero);
        deaths = Text(report.transform, "Deaths", 28, TextAlignmentOptions.BottomLeft, new Vector2(40, 24), new Vector2(600, 40), Vector2.zero);
        stamp = Text(report.transform, "Stamp", 120, TextAlignmentOptions.Center, new Vector2(-60, 60), new Vector2(200, 160), new Vector2(1, 0));
        fineStamp = Box(report.transform, "Fine", new Vector2(1, 1), new Vector2(-40, -90), new Vector2(260, 70), true);
        fine = Text(fineStamp.transform, "Label", 36, TextAlignmentOptions.Center, Vector2.zero, new Vector2(260, 70));
        title.text = L("Round results", "返航结算");
        fine.text = L("FINED", "罚款"); fine.color = new Color(1f, .3f, .25f);
        report.SetActive(false);
    }

    string L(string english, string chinese) => this.chinese ? chinese : english;

    static void Stretch(Transform item) { var rect = (RectTransform)item; rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = rect.offsetMax = Vector2.zero; }

    /// <summary>
    /// A child rectangle pinned by its corner at anchor, with a dark backing when backed.
    /// </summary>
    static GameObject Box(Transform parent, string name, Vector2 anchor, Vector2 position, Vector2 size, bool backed) {
        var item = new GameObject(name, typeof(RectTransform)); item.transform.SetParent(parent, false);
        var rect = (RectTransform)item.transform; rect.anchorMin = rect.anchorMax = rect.pivot = anchor; rect.sizeDelta = size; rect.anchoredPosition = position;
        if (backed) { var back = item.AddComponent<Image>(); back.color = Backing; back.raycastTarget = false; }
        return item;
    }

    TextMeshProUGUI Text(Transform parent, string name, float size, TextAlignmentOptions alignment, Vector2 position, Vector2 box, Vector2? anchor = null) {
        var text = Box(parent, name, anchor ?? new Vector2(0, 1), position, box, false).AddComponent<TextMeshProUGUI>();
        text.font = font; text.fontSize = size; text.alignment = alignment; text.enableWordWrapping = false; text.raycastTarget = false; text.color = Plain;
        return text;
    }

    static Image Ring(Transform parent) {
        var ring = Box(parent, "Voice", new Vector2(.5f, .5f), Vector2.zero, Vector2.zero, false).AddComponent<Image>();
        Stretch(ring.transform); ring.raycastTarget = false; ring.color = Color.clear; ring.transform.SetAsFirstSibling();
        return ring;
    }

    /// <summary>
    /// Returns slot index from the pool, pinned at anchor and built the first time: the avatar sits
    /// on top of the name when stacked and left of it otherwise.
    /// </summary>
    Slot Take(List<Slot> pool, int index, Transform parent, Vector2 anchor, Vector2 size, bool picture, bool stacked = false) {
        while (pool.Count <= index) {
            var item = Box(parent, "Slot", anchor, Vector2.zero, size, true);
            var slot = new Slot { item = item, ring = Ring(item.transform) };
            float left = picture && !stacked ? size.y : 8, top = stacked ? -58 : -4;
            if (picture) slot.picture = Box(item.transform, "Avatar", stacked ? new Vector2(.5f, 1) : new Vector2(0, 1), stacked ? new Vector2(0, -4) : new Vector2(4, -4), stacked ? new Vector2(52, 52) : new Vector2(size.y - 8, size.y - 8), false).AddComponent<RawImage>();
            slot.label = Text(item.transform, "Name", stacked ? 14 : 20, TextAlignmentOptions.TopLeft, new Vector2(left, top), new Vector2(size.x - left - 4, 24));
            slot.detail = Text(item.transform, "Detail", 16, TextAlignmentOptions.TopLeft, new Vector2(left, top - 26), new Vector2(size.x - left - 4, 22));
            pool.Add(slot);
        }
        pool[index].item.SetActive(true);
        return pool[index];
    }

    static void Trim(List<Slot> pool, int used) { for (int i = used; i < pool.Count; i++) { pool[i].item.SetActive(false); pool[i].player = null; } }

    /// <summary>
    /// Players in the round: those controlled by someone, and those who died.
    /// </summary>
    static List<PlayerControllerB> Players(StartOfRound round) {
        var list = new List<PlayerControllerB>();
        if (round && round.allPlayerScripts != null) foreach (var p in round.allPlayerScripts) if (p && (p.isPlayerControlled || p.isPlayerDead)) list.Add(p);
        return list;
    }

    string Where(PlayerControllerB p) => p.isInHangarShipRoom ? L("Ship", "飞船") : p.isInsideFactory ? L("Facility", "设施内") : L("Outside", "室外");

    /// <summary>
    /// carryWeight 1 is empty hands; each tenth above it shows as 10.5 lb.
    /// </summary>
    string Details(PlayerControllerB p) => $"{L("HP", "生命")} {p.health} · {Where(p)} · {Mathf.RoundToInt(Mathf.Max(0f, p.carryWeight - 1f) * 105f)} {L("lb", "磅")}";

    internal void Hide() => cards.SetActive(false);

    internal void Draw(StartOfRound round, PlayerControllerB me, PlayerControllerB target, bool roster, string hint, string toggleKey) {
        cards.SetActive(true);
        var players = Players(round);
        targetCard.SetActive(target);
        if (target) { targetName.text = target.playerUsername; targetDetail.text = Details(target); }
        int dead = 0;
        for (int i = 0; i < players.Count; i++) {
            var p = players[i]; var slot = Take(slots, i, strip, new Vector2(.5f, 0), new Vector2(84, 84), true, true);
            ((RectTransform)slot.item.transform).anchoredPosition = new Vector2((i - (players.Count - 1) * .5f) * 90, 0);
            slot.player = p; slot.label.text = p.playerUsername; slot.label.color = p.isPlayerDead ? Gone : p == target ? Speaking : Plain;
            slot.picture.texture = Avatar(p.playerSteamId); slot.picture.color = p.isPlayerDead ? Gone : Color.white;
            if (p.isPlayerDead) dead++;
        }
        Trim(slots, players.Count);
        int votes = TimeOfDay.Instance ? TimeOfDay.Instance.votesForShipToLeaveEarly : 0;
        vote.text = $"{L("Ship leave vote", "返航投票")}\n{votes} / {dead}";
        this.hint.text = hint ?? "";
        var living = players.FindAll(p => !p.isPlayerDead);
        string key = string.IsNullOrEmpty(toggleKey) ? "" : $" [{toggleKey}]";
        crewHeader.text = $"{(roster ? "▾" : "▸")} {L("Crew", "存活船员")} {living.Count}{key}";
        crewCards.SetActive(roster);
        int columns = Shots.Columns(living.Count), perColumn = (living.Count + columns - 1) / System.Math.Max(1, columns);
        for (int i = 0; i < living.Count; i++) {
            var p = living[i]; var card = Take(crew, i, crewCards.transform, new Vector2(1, 0), new Vector2(240, 58), pictures);
            ((RectTransform)card.item.transform).anchoredPosition = new Vector2(-(i / perColumn) * 248, (i % perColumn) * 64);
            card.player = p; card.label.text = p.playerUsername; card.detail.text = Details(p);
            if (card.picture) card.picture.texture = Avatar(p.playerSteamId);
        }
        Trim(crew, living.Count);
    }

    internal void TickVoice(StartOfRound round, PlayerControllerB me, PlayerControllerB target, float dt) {
        // The highlight rises and falls with a 0.08 s time constant, whatever the frame rate.
        float blend = 1f - Mathf.Exp(-Mathf.Max(0f, dt) / .08f);
        foreach (var p in Players(round)) {
            bool talking = p.voicePlayerState != null && p.voicePlayerState.IsSpeaking;
            voice.TryGetValue(p, out var level);
            voice[p] = level + ((talking ? 1f : 0f) - level) * blend;
        }
        foreach (var pool in new[] { slots, crew })
            foreach (var slot in pool) if (slot.player) slot.ring.color = Glow(slot.player);
        targetRing.color = target ? Glow(target) : Color.clear;
    }

    Color Glow(PlayerControllerB p) { voice.TryGetValue(p, out var level); return new Color(Speaking.r, Speaking.g, Speaking.b, level); }

    /// <summary>
    /// Asks Steam once per id, and only with pictures on; the image comes top row first, so rows are
    /// flipped into the texture.
    /// </summary>
    Texture2D Avatar(ulong steamId) {
        if (!pictures || steamId == 0) return null;
        if (avatars.TryGetValue(steamId, out var known)) return known;
        if (!asked.TryGetValue(steamId, out var task)) asked[steamId] = task = SteamFriends.GetSmallAvatarAsync(steamId);
        if (!task.IsCompleted) return null;
        Texture2D texture = null;
        if (task.IsCompletedSuccessfully && task.Result is { } image && image.Data != null) {
            int width = (int)image.Width, height = (int)image.Height, row = width * 4; var flipped = new byte[image.Data.Length];
            for (int y = 0; y < height; y++) System.Array.Copy(image.Data, y * row, flipped, (height - 1 - y) * row, row);
            texture = new Texture2D(width, height, TextureFormat.RGBA32, false) { name = "Spectator avatar" };
            texture.LoadRawTextureData(flipped); texture.Apply();
        }
        return avatars[steamId] = texture;
    }

    /// <summary>
    /// Keeps the game's results screen hidden while a snapshot is held; Close shows it again.
    /// </summary>
    internal void SuppressVanillaReport() {
        if (!snapped || suppressed || !hud.endgameStatsAnimator) return;
        var vanilla = hud.endgameStatsAnimator.gameObject;
        vanillaWasActive = vanilla.activeSelf; vanilla.SetActive(false); suppressed = true;
    }

    internal void Snapshot(EndOfGameStats stats, int scrapCollected) {
        crewAtEnd.Clear();
        var round = StartOfRound.Instance; var all = round ? round.allPlayerScripts : new PlayerControllerB[0];
        for (int i = 0; i < all.Length && i < stats.allPlayerStats.Length; i++) {
            var p = all[i]; var figures = stats.allPlayerStats[i];
            if (!p || !figures.isActivePlayer) continue;
            crewAtEnd.Add((p.playerUsername, p.playerSteamId, p.isPlayerDead, figures.playerNotes.Count > 0 ? figures.playerNotes[0] : ""));
        }
        collected = scrapCollected; deathCount = stats.deaths;
        total = RoundManager.Instance ? RoundManager.Instance.totalScrapValueInLevel : 0f;
        grade = hud.statsUIElements.gradeLetter ? hud.statsUIElements.gradeLetter.text : "";
        snapped = true; SuppressVanillaReport();
    }

    internal void Open() {
        if (!snapped) return;
        SuppressVanillaReport();
        Reporting = true; elapsed = 0f; report.SetActive(true); cards.SetActive(false);
        stamp.text = grade; deaths.text = $"{L("Deaths", "死亡")} {deathCount}";
        for (int i = 0; i < crewAtEnd.Count; i++) {
            var (name, steamId, dead, note) = crewAtEnd[i]; var row = Take(rows, i, report.transform, new Vector2(.5f, 1), new Vector2(880, 58), pictures);
            ((RectTransform)row.item.transform).anchoredPosition = new Vector2(0, -90 - i * 64);
            row.player = null; row.label.text = name; row.label.color = dead ? Gone : Plain;
            row.detail.text = (dead ? L("Deceased", "已死亡") : L("Alive", "存活")) + (note.Length > 0 ? " · " + note : "");
            if (row.picture) row.picture.texture = Avatar(steamId);
        }
        Trim(rows, crewAtEnd.Count);
        Animate(false);
    }

    /// <summary>
    /// The report pops in, the rows follow one by one, the scrap counts up over 3 s, the grade
    /// stamp lands at about 7 s and the fine stamp just after it. Typing dims it so the chat reads.
    /// </summary>
    internal void Animate(bool typing) {
        if (!Reporting) return;
        elapsed += Time.unscaledDeltaTime;
        report.GetComponent<CanvasGroup>().alpha = Shots.Pop(elapsed / .4f) * (typing ? .35f : 1f);
        for (int i = 0; i < crewAtEnd.Count && i < rows.Count; i++) {
            rows[i].item.GetComponent<Image>().canvasRenderer.SetAlpha(Shots.Pop((elapsed - .5f - i * .35f) / .3f));
            if (rows[i].picture && !rows[i].picture.texture) rows[i].picture.texture = Avatar(crewAtEnd[i].steamId);
        }
        int shown = Mathf.RoundToInt(collected * Shots.SmootherStep(elapsed / 3f));
        scrap.text = $"{L("Scrap collected", "收集废料")} {shown} / {Mathf.RoundToInt(total)}";
        float land = Shots.GradeTime(elapsed), fined = Fine ? Shots.GradeTime(elapsed - .6f) : 0f;
        stamp.gameObject.SetActive(land > 0f); stamp.transform.localScale = Vector3.one * (2.2f - 1.2f * land); stamp.canvasRenderer.SetAlpha(land);
        fineStamp.SetActive(fined > 0f); fineStamp.transform.localScale = Vector3.one * (2.2f - 1.2f * fined);
    }

    internal void Close() {
        Reporting = false; Fine = false; snapped = false; crewAtEnd.Clear(); report.SetActive(false);
        if (suppressed && hud && hud.endgameStatsAnimator) hud.endgameStatsAnimator.gameObject.SetActive(vanillaWasActive);
        suppressed = false;
    }

    internal void Dispose() {
        Close(); Object.Destroy(root);
        foreach (var texture in avatars.Values) if (texture) Object.Destroy(texture);
        avatars.Clear(); asked.Clear();
    }
}
