/*
 * Tests the plug-in's map vote fixes by feeding lines to the example host and asserting on three
 * things: the screen line after the last line, the console log since the test began, and
 * MapVotePlus's static fields. Each class covers one patch. HostTest resets the vote state for
 * each test, but RunManager and the menu manager carry over between tests, so every test's first
 * Run sets the role, the levels and a level.
 */
using Xunit;
using Vote = MapVotePlus.MapVotePlus;

// The host's map list on a client (ClientMapSyncPatch).
public class ClientMapSyncTests : HostTest
{
    [Fact]
    public void HostListOpensTheLobbyMenuVote()
    {
        // Wizard is in this client's levels but not in the host's list, so only Arctic and Manor
        // get buttons, then Random, all with no votes.
        string screen = Run("role client", "have Arctic, Manor, Wizard", "level lobbymenu", "maps Arctic, Manor");
        Assert.Equal(new[] { "Arctic", "Manor" }, Vote.CurrentVoteLevels);
        Assert.Contains("page Lobby; vote open on top [Arctic (0), Manor (0), Random (0)]", screen);
    }

    [Theory]
    [InlineData("lobbymenu", "settings", "Host map list arrived while this player was not on the lobby page (menu: Settings); the vote opens when the lobby page is showing.")]
    [InlineData("lobby", "escape", "Host map list arrived while the Escape menu was open; the vote opens when that menu closes.")]
    public void HostListWhileAnotherMenuIsOpenIsDeferred(string level, string page, string logLine)
    {
        string screen = Run("role client", "have Arctic, Manor", "level " + level, "open " + page, "maps Arctic, Manor");
        Assert.Contains(logLine, Log);
        Assert.Contains("vote none", screen);
    }

    [Fact]
    public void HostListRebuildsTheTruckVote()
    {
        // vote runs before any list arrives, so the client's vote starts from 0 maps. In the truck
        // no page is current, so the rebuilt popup becomes the current page.
        string screen = Run("role client", "have Arctic, Manor", "level lobby", "vote", "maps Arctic, Manor");
        Assert.Contains("Host map list arrived after this client built its truck vote from 0 map(s); rebuilt it with the host's 2 maps.", Log);
        Assert.Contains("vote open as the current page [Arctic (0), Manor (0), Random (0)]", screen);
    }

    [Fact]
    public void EmptyAndLateListsAreIgnored()
    {
        // maps with no argument sends an empty array, which must not replace the 2 maps already
        // held.
        Run("role client", "have Arctic, Manor", "level lobby", "maps Arctic, Manor", "maps");
        Assert.Contains("Ignored an empty map list from the host; kept this client's 2 map(s).", Log);
        Assert.Equal(new[] { "Arctic", "Manor" }, Vote.CurrentVoteLevels);

        // done Arctic ends the vote, so a list arriving after it must leave the vote levels empty.
        Run("done Arctic", "maps Wizard");
        Assert.Empty(Vote.CurrentVoteLevels);
    }

    [Fact]
    public void HostSkipsTheHandler()
    {
        Run("role host", "have Arctic", "level lobby", "maps Arctic");
        Assert.Empty(Vote.CurrentVoteLevels);
        Assert.Null(Vote.VotePopup);
    }

    [Fact]
    public void HideInMenuKeepsTheLobbyMenuVoteShut()
    {
        Vote.HideInMenu.Value = true;
        Run("role client", "have Arctic", "level lobbymenu", "maps Arctic");
        Assert.Equal(new[] { "Arctic" }, Vote.CurrentVoteLevels);
        Assert.Null(Vote.VotePopup);
    }

    [Theory]
    [InlineData("lobbymenu")]
    [InlineData("lobby")]
    public void ResendOfTheShownListRebuildsNothing(string level)
    {
        Run("role client", "have Arctic, Manor", "level " + level, "maps Arctic, Manor");
        // Same compares references, so a rebuild with equal contents would still fail.
        List<MapVotePlus.VoteOptionButton> buttons = Vote.VoteOptionButtons;
        Run("maps Arctic, Manor");
        Assert.Same(buttons, Vote.VoteOptionButtons);
    }
}

// Closing the vote when another menu page opens (MenuPageOpenPatch).
public class MenuPageOpenTests : HostTest
{
    [Fact]
    public void AnotherPageClosesTheVoteAndDefersIt()
    {
        // Opening Settings closes the vote; closing Settings and one frame reopen it on top of the
        // Lobby page.
        string screen = Run("role client", "have Arctic", "level lobbymenu", "maps Arctic", "open settings");
        Assert.Contains("page Settings; vote closed", screen);

        screen = Run("close", "frame 1");
        Assert.Contains("Reopened the lobby vote after the Settings menu closed.", Log);
        Assert.Contains("page Lobby; vote open on top [Arctic (0), Random (0)]", screen);
    }

    [Theory]
    [InlineData("lobby")]
    [InlineData("intro")]
    [InlineData("lobbyjoining")]
    public void LobbyFlowPagesLeaveTheVoteOpen(string page)
    {
        Assert.Contains("vote open on top", Run("role client", "have Arctic", "level lobbymenu", "maps Arctic", "open " + page));
    }
}

// Reopening a deferred vote (PendingVotePatch).
public class PendingVoteTests : HostTest
{
    [Fact]
    public void DeferredTruckVoteOpensOnceNoPageIsCurrent()
    {
        // One frame with Escape still current is not enough. Closing Escape leaves no page
        // current, so the vote then opens as the current page, shown as page Popup.
        Assert.Contains("vote none", Run("role client", "have Arctic, Manor", "level lobby", "open escape", "maps Arctic, Manor", "frame 1"));

        string screen = Run("close", "frame 1");
        Assert.Contains("Opened the truck vote after the Escape menu closed.", Log);
        Assert.Contains("page Popup; vote open as the current page [Arctic (0), Manor (0), Random (0)]", screen);
    }

    [Fact]
    public void DeferredTruckVoteAlreadyShownIsNotRebuilt()
    {
        // The list changes while Escape is open and then changes back to the one already shown, so
        // the same button list remains and the vote stays closed.
        Run("role client", "have Arctic, Manor, Wizard", "level lobby", "maps Arctic, Manor", "open escape", "maps Arctic, Wizard", "maps Arctic, Manor");
        List<MapVotePlus.VoteOptionButton> buttons = Vote.VoteOptionButtons;
        Assert.Contains("vote closed", Run("close", "frame 1"));
        Assert.Same(buttons, Vote.VoteOptionButtons);
    }

    [Theory]
    [InlineData("level lobbymenu")]
    [InlineData("done Arctic;close")]
    public void DeferralOfAnEarlierLevelOrAnEndedVoteIsDropped(string lines)
    {
        Run("role client", "have Arctic", "level lobbymenu", "maps Arctic", "open settings");
        // Each case splits on ; into separate lines: either a new level load, or ending the vote
        // and then closing Settings.
        Run(lines.Split(';'));
        Run("frame 1");
        Assert.DoesNotContain("Reopened the lobby vote", Log);
    }
}

// The vote popup fixes (CreateVotePopupPatch).
public class CreateVotePopupTests : HostTest
{
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void VoteInputLeftOffMidSpinIsClearedByTheNextLevelsVote(bool newLevel)
    {
        Run("role client", "have Arctic, Manor", "level lobby", "maps Arctic, Manor", "votes 1=Arctic, 2=Manor", "done Manor");
        Assert.True(Vote.DisableInput);

        // A level load discards the unfinished spin, so the next vote must turn input back on and
        // log it. frame 0 keeps the spin alive, so input stays off and nothing is logged.
        Run(newLevel ? "level lobby" : "frame 0", "vote");
        Assert.Equal(newLevel, Log.Contains("MapVotePlus DisableInput was still true when a new vote opened"));
        Assert.Equal(!newLevel, Vote.DisableInput);
    }

    [Fact]
    public void PopupDestroyedByALevelLoadIsRebuilt()
    {
        Run("role client", "have Arctic", "level lobby", "maps Arctic");
        MenuLib.MonoBehaviors.REPOPopupPage? old = Vote.VotePopup;
        // The log shows False for both flags because vote passes the lobby menu check, which is
        // false in the truck.
        string screen = Run("level lobby", "vote");
        Assert.Contains("Cleared vote popup destroyed by a level load (CreateVotePopup isInMenu=False, isInLobby=False)", Log);
        Assert.NotSame(old, Vote.VotePopup);
        Assert.Contains("vote open as the current page", screen);
    }

    [Fact]
    public void EmptyTruckVoteAsksTheHostOncePerLevel()
    {
        const string request = "network: OnPlayerConnected \"\" sent to MasterClient, reliable";
        // Two empty truck votes in one level ask the host once; the new level below allows one
        // more ask, two in all.
        Run("role client", "have Arctic", "level lobby", "vote", "vote");
        Assert.Single(Log.Split('\n'), line => line.Trim() == request);
        Run("level lobby", "vote");
        Assert.Equal(2, Log.Split('\n').Count(line => line.Trim() == request));
    }

    [Fact]
    public void LobbyMenuVoteHandsFocusBackToTheLobbyPage()
    {
        string screen = Run("role client", "have Arctic", "level lobbymenu", "vote");
        // Index 6 is Popup, the seventh MenuPageIndex value; the fix makes Lobby current again
        // with the vote on top.
        Assert.Contains("Lobby vote popup opened as the current page (index 6), which locks the lobby buttons. Giving focus back to the lobby page.", Log);
        Assert.Contains("page Lobby; vote open on top", screen);
    }
}
