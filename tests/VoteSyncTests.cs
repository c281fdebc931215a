/*
 * Drives HostTest's Run command script, which sets role, owned maps, level, host map list, votes,
 * vote end and frames. Each test then checks the returned screen text or the Log for the client
 * vote sync, the host map-list check and the vote end.
 */
using System.Collections;
using ExitGames.Client.Photon;
using Xunit;
using Vote = MapVotePlus.MapVotePlus;

// The host's vote table on a client (ClientVoteSyncPatch).
public class ClientVoteSyncTests : HostTest
{
    [Fact]
    public void HostVoteTableIsCopiedAndTheListKept()
    {
        Run("role client", "have Arctic, Manor", "level lobby", "maps Arctic, Manor", "votes 1=Arctic, 2=Manor");
        // This sync carries only player 2's vote, so the table is replaced rather than merged, and
        // player 1's earlier Manor vote is gone.
        string screen = Run("votes 2=Arctic");
        Assert.Equal(new Dictionary<int, string> { [2] = "Arctic" }, Vote.CurrentVotes.Values);
        // Two maps plus Random give the three vote buttons named in the log.
        Assert.Contains("[Arctic (1), Manor (0), Random (0)]", screen);
        Assert.Contains("Host vote sync (1 votes): kept this client's map list (2) and vote buttons (3) that MapVotePlus would have cleared.", Log);
    }

    [Fact]
    public void HostOrAnotherPayloadGoesToMapVotePlus()
    {
        Run("role host", "have Arctic", "level lobby", "vote", "votes 1=Arctic");
        // On the host the sync goes to MapVotePlus, and the button list stays empty.
        Assert.Empty(Vote.VoteOptionButtons);

        Run("role client", "level lobby", "maps Arctic");
        // A payload built directly, not through the votes command, also reaches MapVotePlus: the
        // vote lands in CurrentVotes and no buttons are kept.
        Vote.HandleOnSyncVotes(new EventData { CustomData = new Hashtable { [1] = "Arctic" } });
        Assert.Empty(Vote.VoteOptionButtons);
        Assert.Equal("Arctic", Vote.CurrentVotes.Values[1]);
    }
}

// The missing-map check (LevelMatchPatch).
public class LevelMatchTests : HostTest
{
    [Fact]
    public void HostMapsThisGameLacksAreNamed()
    {
        // Only "Arctic" and "Manor" are owned, so the lowercase "manor" counts as missing. That
        // makes two missing names, and the list shows Arctic plus Random.
        string screen = Run("role client", "have Arctic, Manor", "level lobby", "maps Arctic, manor, Museum");
        Assert.Contains("The host's map list names 2 map(s) this game does not have: manor, Museum. They are left out of this vote list.", Log);
        Assert.Contains("[Arctic (0), Random (0)]", screen);
    }

    [Fact]
    public void ReRandomizedListIsNotChecked()
    {
        Run("role client", "have Arctic", "level lobby");
        Vote.CurrentVoteLevels = new() { "Museum" };
        // Passing true takes the re-randomized path, where Museum, though not owned, raises no
        // missing-map message.
        Vote.GetLevels(true);
        Assert.DoesNotContain("this game does not have", Log);
    }
}

// The vote end (VoteEndPatch).
public class VoteEndTests : HostTest
{
    [Fact]
    public void WinnerOutsideTheSpinEndsTheVoteWithoutIt()
    {
        Run("role client", "have Arctic, Manor", "level lobby", "maps Arctic, Manor", "votes 1=Arctic, 2=Manor");
        // Museum is not among the client's two spin options, so the vote closes straight to the
        // next-map label and vote input stays on.
        string screen = Run("done Museum");
        Assert.Contains("Vote ended on Museum (client): 2 of 1 players voted; this machine's list had 2 map(s); it voted: no; its vote popup was built ", Log);
        Assert.Contains("Vote winner Museum: not among this client's 2 spin options (this client's list: Arctic, Manor, Random)", Log);
        Assert.Equal("screen: page none; vote closed []; next map Next map: Museum; vote input on", screen);
    }

    [Fact]
    public void HostAlwaysRunsTheAnimation()
    {
        Run("role host", "have Arctic, Manor", "level lobby", "vote");
        // Votes are written straight into CurrentVotes instead of arriving by sync.
        Vote.CurrentVotes.Values[1] = "Arctic";
        Vote.CurrentVotes.Values[2] = "Manor";
        Assert.Contains("vote input off", Run("done Museum", "frame 3"));
        Assert.Contains("Vote ended on Museum (host)", Log);
    }

    /// <summary>
    /// Whether the winner is on the list or not, these clients still end with the animation run and
    /// NextMapLabel set.
    /// </summary>
    [Theory]
    [InlineData("votes 1=Arctic, 2=Manor", "done Manor")]
    [InlineData("votes 1=Arctic", "done Museum")]
    public void ClientWhoseSpinCanFinishRunsTheAnimation(string votes, string done)
    {
        Run("role client", "have Arctic, Manor", "level lobby", "maps Arctic, Manor", votes, done, "frame 3");
        Assert.Contains("Vote ended on", Log);
        Assert.DoesNotContain("Ended the vote without it", Log);
        Assert.NotNull(Vote.NextMapLabel);
    }
}
