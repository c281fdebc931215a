using Xunit;
using Vote = MapVotePlus.MapVotePlus;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test drives the example host, which loads the plug-in once, from a fresh mod state.
public abstract class HostTest
{
    protected static readonly StringWriter Output = new();
    private readonly int start;
    private readonly Host host = new();

    static HostTest()
    {
        Console.SetOut(Output);
    }

    protected HostTest()
    {
        start = Output.GetStringBuilder().Length;
        Vote.VotePopup = null;
        Vote.CurrentVoteLevels = new();
        Vote.HideInMenu.Value = false;
        Vote.DisableInput = false;
        Vote.CurrentVotes = new();
        Vote.VoteOptionButtons = new();
        Vote.WonMap = null;
        Vote.NextMapLabel = null;
    }

    protected string Log => Output.ToString().Substring(start);

    // Runs the lines and returns the last screen line.
    protected string Run(params string[] lines)
    {
        string screen = "";
        foreach (string line in lines)
        {
            screen = host.Run(line);
        }

        return screen;
    }
}
