/*
 * The rules the jobs rest on: Shots' layout, label and motion helpers, and ChatProtocol's text
 * rules, each group at its edges.
 */
using System.Linq;
using RenraDex.Watch;
using Xunit;

public sealed class Rules
{
    [Fact]
    public void ShotsWrapCountAndLabelAtTheirEdges() {
        // Cycle wraps both ways: 0 stepped by -1 over 12 gives 11, and 11 stepped by 1 gives 0.
        Assert.Equal(11, Shots.Cycle(0, -1, 12)); Assert.Equal(0, Shots.Cycle(11, 1, 12));
        // Column counts change at these edges: up to 6 entries take one column, 7 to 14 take two,
        // 15 to 21 take three, and 22 takes four.
        Assert.Equal(new[] { 1, 2, 2, 3, 3, 4 }, new[] { 6, 7, 14, 15, 21, 22 }.Select(Shots.Columns));
        // An empty name and None both read as a dash; other keys get short labels such as 1, Num5,
        // Enter, an arrow or Esc, and F1 stays as it is.
        Assert.Equal(new[] { "-", "-", "1", "Num5", "Enter", "←", "Esc", "F1" }, new[] { "", "None", "Digit1", "Numpad5", "NumpadEnter", "LeftArrow", "Escape", "F1" }.Select(Shots.FormatKeyName));
        Assert.Equal(.9f, Shots.ClampZoom(1f, 1f)); Assert.Equal(1.8f, Shots.ClampZoom(3f, .001f)); Assert.Equal(.7f, Shots.ClampZoom(.7f, 5f));
        // GradeTime is 0 at 6.9 and 1 at 7.3, and Pop at .5 gives .875 to four places.
        Assert.Equal(0f, Shots.GradeTime(6.9f)); Assert.Equal(1f, Shots.GradeTime(7.3f)); Assert.Equal(.875f, Shots.Pop(.5f), 4);
    }

    [Fact]
    public void ShotsMotionStaysBoundedAndWrapsTheShortWay() {
        // From 350 toward 10 the result is 370, going 20 degrees forward rather than 340 back.
        Assert.Equal(370f, Shots.SmoothAngleDelta(350, 10, 100, 100), 2);
        // From 170, a target of -170 becomes 190, crossing ±180 by 20 degrees rather than going
        // 340 back.
        Assert.Equal(190f, Shots.ClampPitchJump(170, -170, -30), 3);
        Assert.Equal(0f, Shots.BoomTurn(10, 5, -1));
        Assert.Equal(new[] { 0f, .5f, 1f }, new[] { 0f, .5f, 1f }.Select(Shots.StationTravel));
        Assert.Equal(new[] { 0f, 1f }, new[] { .99f, 1f }.Select(d => Shots.TrailBlendWeight(d, 1, 1)));
        Assert.Equal((1f, 2f, 3f), Shots.UprightLookAngles(1, 2, 3, 0, 0, 0, .02f, .1f, 90));
        float velocity = 0; Assert.Equal(0f, Shots.SpringDamp(0, 10, ref velocity, 0, .3f));
        Assert.Equal(1.55f, Shots.ContextScale(true, true, true));
        Assert.Equal((.76f, -.24f), Shots.PostureFramingScale(true, true));
        Assert.Equal(new[] { .65f, 1f, 1.45f }, new[] { -3, 1, 9 }.Select(Shots.ResponseMultiplier));
        Assert.Equal(1f, Shots.ArrivalWeight(-1)); Assert.Equal(0f, Shots.ArrivalWeight(9));
    }

    [Fact]
    public void ChatTextRulesTrimCutEscapeAndSpotCommands() {
        // SanitizeLine trims whitespace, so a blank line gives an empty string, and it cuts text
        // to 200 characters.
        Assert.Equal("", ChatProtocol.SanitizeLine(" \t "));
        Assert.Equal(new string('a', 200), ChatProtocol.SanitizeLine("  " + new string('a', 250)));
        // A closing noparse tag in the text gets a space so it cannot end the wrapper early.
        Assert.Equal("<noparse>a</ noparse><b></noparse>", ChatProtocol.NoMarkup("a</noparse><b>"));
        Assert.Equal("", ChatProtocol.NoMarkup(null));
        // Only text whose first non-space character is a slash counts as a command.
        Assert.True(ChatProtocol.IsSlashCommand("  /help")); Assert.False(ChatProtocol.IsSlashCommand("   ")); Assert.False(ChatProtocol.IsSlashCommand("a/b"));
        // With no name, only the coloured prefix is returned, in Chinese here; a name is wrapped
        // in noparse.
        Assert.Equal("<color=#A6A6A6>[观战] </color>", ChatProtocol.FormatSender(null, true));
        Assert.Equal("<color=#A6A6A6>[Spectators] <noparse><i>x</noparse></color>", ChatProtocol.FormatSender("<i>x", false));
    }
}
