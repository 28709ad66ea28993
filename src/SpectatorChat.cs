/*
 * The spectators' own chat channel over one Netcode named message. Each Tick hooks the handler
 * onto the current session, sends Hello until the server answers Welcome, and ends a popup that
 * has run its time. A dead player's submitted line goes to the server as a ChatRequest; the server
 * checks that the sender is dead, sanitizes and rate-limits it, and relays it as a Chat to dead
 * players only, who see it in the HUD chat behind the grey spectator tag. The patches open the
 * chat box for the dead, take their lines from the game's own chat, and keep spectator lines out
 * of a living player's chat.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
namespace RenraDex.Watch;

internal sealed class SpectatorChat : System.IDisposable {
    /// <summary>
    /// The patches reach the live instance through current, which Dispose clears.
    /// </summary>
    static SpectatorChat current;
    /// <summary>
    /// Opening of the grey tag that FormatSender puts before every spectator line.
    /// </summary>
    const string Tag = "<color=#A6A6A6>[";
    const float PopupSeconds = 4f;
    /// <summary>
    /// channel is the messaging manager the handler is registered on, and it is null whenever the
    /// chat is off. helloIn counts the frames to the next Hello.
    /// </summary>
    CustomMessagingManager channel; NetworkManager session;
    HUDManager hud; StartOfRound round; PlayerControllerB me;
    bool welcomed, active, chinese, popup; int helloIn; float popupUntil, lastSent = float.NegativeInfinity;
    /// <summary>
    /// The server's time of the last relayed line of each sender.
    /// </summary>
    readonly Dictionary<ulong, float> lastLine = new();
    internal SpectatorChat() => current = this;
    /// <summary>
    /// A dead player may use the channel only once the server has welcomed it.
    /// </summary>
    bool Usable => active && welcomed && hud && me;

    internal void Tick(HUDManager hud, StartOfRound round, PlayerControllerB me, bool active, bool chinese, bool enabled, bool popup) {
        var net = NetworkManager.Singleton;
        var messages = enabled && hud && net ? net.CustomMessagingManager : null;
        // A new session, or none, drops the old hook with every state that belonged to it.
        if (messages != channel) {
            Unhook();
            if (messages != null) { messages.RegisterNamedMessageHandler(ChatProtocol.MessageName, Receive); channel = messages; session = net; }
        }
        if (channel == null) return;
        this.hud = hud; this.round = round; this.me = me; this.active = active; this.chinese = chinese; this.popup = popup;
        if (!welcomed && --helloIn <= 0) { helloIn = ChatProtocol.HelloRetryFrames; Send(NetworkManager.ServerClientId, ChatProtocol.Kind.Hello); }
        if (popupUntil > 0 && Time.unscaledTime >= popupUntil) EndPopup();
    }

    /// <summary>
    /// The game fades the chat back once its target alpha drops, unless the box is open.
    /// </summary>
    void EndPopup() { popupUntil = 0; if (hud && !(me && me.isTypingChat)) hud.Chat.targetAlpha = 0f; }

    void Unhook() {
        if (popupUntil > 0) EndPopup();
        channel?.UnregisterNamedMessageHandler(ChatProtocol.MessageName);
        channel = null; session = null; hud = null; round = null; me = null;
        welcomed = active = false; helloIn = 0; lastSent = float.NegativeInfinity; lastLine.Clear();
    }

    public void Dispose() { Unhook(); if (current == this) current = null; }

    /// <summary>
    /// Every payload starts with its kind and the protocol version; lines follow as strings.
    /// </summary>
    void Send(ulong to, ChatProtocol.Kind kind, params string[] texts) {
        using var writer = new FastBufferWriter(ChatProtocol.PacketCapacity, Allocator.Temp);
        writer.WriteValueSafe((byte)kind); writer.WriteValueSafe(ChatProtocol.Version);
        foreach (var text in texts) writer.WriteValueSafe(text);
        channel.SendNamedMessage(ChatProtocol.MessageName, to, writer, NetworkDelivery.ReliableSequenced);
    }

    void Receive(ulong sender, FastBufferReader reader) {
        bool server = session && session.IsServer;
        // Another version, a kind that chat does not use, or a short payload is dropped.
        try {
            reader.ReadValueSafe(out byte kind); reader.ReadValueSafe(out int version);
            if (version != ChatProtocol.Version) return;
            switch ((ChatProtocol.Kind)kind) {
                case ChatProtocol.Kind.Hello when server: Send(sender, ChatProtocol.Kind.Welcome); break;
                case ChatProtocol.Kind.Welcome when sender == NetworkManager.ServerClientId: welcomed = true; break;
                case ChatProtocol.Kind.ChatRequest when server: reader.ReadValueSafe(out string line); Relay(sender, line); break;
                case ChatProtocol.Kind.Chat when sender == NetworkManager.ServerClientId:
                    reader.ReadValueSafe(out string name); reader.ReadValueSafe(out string text); Show(name, text); break;
            }
        } catch (System.OverflowException) { }
    }

    /// <summary>
    /// Server side: only a dead player's clean line, at most one per ChatMinSeconds, goes out, and
    /// only to clients whose player is dead.
    /// </summary>
    void Relay(ulong sender, string text) {
        if (!round) return;
        PlayerControllerB from = null;
        foreach (var p in round.allPlayerScripts) if (p && p.isPlayerDead && p.actualClientId == sender) from = p;
        var line = ChatProtocol.SanitizeLine(text);
        if (!from || line.Length == 0 || ChatProtocol.IsSlashCommand(line)) return;
        if (lastLine.TryGetValue(sender, out var at) && Time.unscaledTime - at < ChatProtocol.ChatMinSeconds) return;
        lastLine[sender] = Time.unscaledTime;
        var sent = new HashSet<ulong>();
        foreach (var p in round.allPlayerScripts)
            if (p && p.isPlayerDead && sent.Add(p.actualClientId)) Send(p.actualClientId, ChatProtocol.Kind.Chat, from.playerUsername, line);
    }

    /// <summary>
    /// HearPatch keeps the line away from a living player; a popup holds the chat open for
    /// PopupSeconds.
    /// </summary>
    void Show(string name, string text) {
        if (!hud) return;
        hud.AddChatMessage(ChatProtocol.FormatSender(name, chinese) + " " + ChatProtocol.NoMarkup(ChatProtocol.SanitizeLine(text)));
        if (popup && me && me.isPlayerDead && !me.isTypingChat) { popupUntil = Time.unscaledTime + PopupSeconds; hud.Chat.targetAlpha = 1f; }
    }

    /// <summary>
    /// The game opens the chat box only for the living; this opens it for a dead player too.
    /// </summary>
    [HarmonyPatch(typeof(HUDManager), nameof(HUDManager.EnableChat_performed))]
    internal static class OpenPatch {
        [HarmonyPrefix] static bool Prefix(HUDManager __instance) {
            var chat = current;
            if (chat == null || !chat.Usable || __instance != chat.hud) return true;
            if (!chat.me.isTypingChat) {
                chat.me.isTypingChat = true; chat.popupUntil = 0;
                __instance.chatTextField.ActivateInputField(); __instance.chatTextField.Select(); __instance.Chat.targetAlpha = 1f;
            }
            return false;
        }
    }

    /// <summary>
    /// A dead player's line goes to the spectators instead of the game's chat; a slash command
    /// still goes to the game, and a blank or too quick line is dropped.
    /// </summary>
    [HarmonyPatch(typeof(HUDManager), nameof(HUDManager.SubmitChat_performed))]
    internal static class SubmitPatch {
        [HarmonyPrefix] static bool Prefix(HUDManager __instance) {
            var chat = current;
            if (chat == null || !chat.Usable || __instance != chat.hud || !chat.me.isTypingChat) return true;
            var line = ChatProtocol.SanitizeLine(__instance.chatTextField.text);
            if (ChatProtocol.IsSlashCommand(line)) return true;
            if (line.Length > 0 && Time.unscaledTime - chat.lastSent >= ChatProtocol.ChatMinSeconds) {
                chat.lastSent = Time.unscaledTime; chat.Send(NetworkManager.ServerClientId, ChatProtocol.Kind.ChatRequest, line);
            }
            chat.me.isTypingChat = false; __instance.chatTextField.text = "";
            __instance.chatTextField.DeactivateInputField(); __instance.Chat.targetAlpha = 0f;
            return false;
        }
    }

    /// <summary>
    /// Lines with a sender name are the game's own chat and pass; an unnamed line behind the grey
    /// tag is a spectator line and is dropped while the local player lives.
    /// </summary>
    [HarmonyPatch(typeof(HUDManager), nameof(HUDManager.AddChatMessage))]
    internal static class HearPatch {
        [HarmonyPrefix] static bool Prefix(string __0, string __1) {
            var me = StartOfRound.Instance ? StartOfRound.Instance.localPlayerController : null;
            return !(string.IsNullOrEmpty(__1) && __0 != null && __0.StartsWith(Tag, System.StringComparison.Ordinal) && me && !me.isPlayerDead);
        }
    }
}
