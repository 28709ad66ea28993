/*
 * Holds the fixed limits and text helpers shared by the spectator chat and emote messages, plus a
 * byte tag for each message kind. FormatSender runs the name through NoMarkup, so a sender name
 * cannot add styling inside the grey tag.
 */
namespace RenraDex.Watch;

/// Shared constants and pure helpers for the custom chat messages.
public static class ChatProtocol
{
    /// Name of the custom named message that carries the spectator traffic.
    public const string MessageName = "EnhancedSpectator.Social.V1";

    /// Payload version.
    public const int Version = 5;

    /// Longest chat line that is kept.
    public const int ChatMaxLength = 200;

    /// Shortest gap between two chat lines.
    public const float ChatMinSeconds = 0.3f;

    public const int HelloRetryFrames = 300;
    public const int PacketCapacity = 16 * 1024;

    public const int MaxEmoteIndex = 7;

    /// Shortest gap between two emotes.
    public const float EmoteMinSeconds = 1.9f;

    /// Grey sender prefix that tags the line as coming from a spectator.
    public static string FormatSender(string playerName, bool chinese)
    {
        var tag = chinese ? "[观战] " : "[Spectators] ";
        // A null name yields only the grey tag, since NoMarkup returns an empty string for empty
        // input.
        return $"<color=#A6A6A6>{tag}{NoMarkup(playerName ?? string.Empty)}</color>";
    }

    /// Rejects blank text, trims it and cuts it to ChatMaxLength characters.
    public static string SanitizeLine(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;
        var trimmed = text.Trim();
        // Trimming happens before the cut, so if a line is 250 characters after trimming, only the
        // first 200 are kept.
        return trimmed.Length > ChatMaxLength ? trimmed[..ChatMaxLength] : trimmed;
    }

    /// Wraps the text in a `noparse` span so it cannot carry rich-text markup;
    /// a closing `noparse` tag inside the text is broken up first.
    public static string NoMarkup(string text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        const string spanEnd = "</noparse>";
        // Turning an inner closing tag into "</ noparse>" stops the text from ending the span
        // early and styling whatever follows it.
        return "<noparse>" + text.Replace(spanEnd, "</ noparse>") + spanEnd;
    }

    /// A leading '/' is a command.
    public static bool IsSlashCommand(string text)
    {
        if (string.IsNullOrEmpty(text)) return false;
        var trimmed = text.TrimStart();
        // TrimStart lets "  /help" count as a command, while text made only of spaces returns
        // false.
        return trimmed.Length > 0 && trimmed[0] == '/';
    }

    /// <summary>
    /// Explicit byte values keep each kind's number fixed even if members are reordered.
    /// </summary>
    public enum Kind : byte
    {
        Hello = 0,
        Welcome = 1,
        EmoteRequest = 2,
        Emote = 3,
        BetRequest = 4,
        BetState = 5,
        RateRequest = 6,
        RateSummary = 7,
        Settings = 8,
        ChatRequest = 9,
        Chat = 10,
    }
}
