// The host: it plays the mod loader, which loads the plug-in, and the game, which reads one game
// event a line from standard input. After each line it prints what the screen shows.
using System.Collections;
using ExitGames.Client.Photon;
using MapVotePlusUiFix;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.SceneManagement;
using Vote = MapVotePlus.MapVotePlus;

// Each line is a command word plus its argument; a screen line is printed after every command,
// even one that could not be read.
Host host = new();
string? line;
while ((line = Console.ReadLine()) != null)
{
    Console.WriteLine(host.Run(line));
}

public sealed class Host
{
    /// <summary>
    /// These are coroutines started by done. Each is stepped once per frame and dropped when it
    /// finishes, and a level load discards them unfinished.
    /// </summary>
    private readonly List<IEnumerator> coroutines = new();

    /// <summary>
    /// A static constructor runs once per process, so every Host, one per test included, shares one
    /// menu manager and one loaded plug-in. The manager is created first, so MenuManager.instance
    /// is set before the plug-in's Awake runs inside AddComponent. Both objects survive level
    /// loads.
    /// </summary>
    static Host()
    {
        GameObject manager = new("Menu Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        manager.AddComponent<MenuManager>();
        NetworkedEvent.Sent = (networkedEvent, content, options, send) =>
            Console.WriteLine("network: " + networkedEvent.Name + " \"" + content + "\" sent to " + options.Receivers +
                              (send.Reliability ? ", reliable" : ""));

        GameObject loader = new("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(loader);
        loader.AddComponent<Plugin>();
    }

    public string Run(string line)
    {
        // Split(' ', 2) leaves every later space in the argument, so a list such as Arctic, Manor
        // reaches Names whole.
        string[] words = line.Trim().Split(' ', 2);
        string arg = words.Length > 1 ? words[1].Trim() : "";
        try
        {
            switch (words[0])
            {
                case "role" when arg is "host" or "client" or "single":
                    RunManager.multiplayer = arg != "single";
                    RunManager.masterClient = arg == "host";
                    break;
                case "have":
                    // Each name becomes a new Level, never reference-equal to the shared lobby
                    // levels that RunIsLobby and RunIsLobbyMenu compare against.
                    RunManager.levels = Names(arg).Select(Level.Named).ToList();
                    break;
                case "level":
                    LoadLevel(arg);
                    break;
                case "vote":
                    // The host deals the maps it sends its clients.
                    if (SemiFunc.IsMasterClientOrSingleplayer())
                    {
                        Vote.CurrentVoteLevels = Vote.GetLevels(true).Select(level => level.name).ToList();
                    }

                    // Both flags come from the lobby menu check, so in the truck lobby both are
                    // false.
                    Vote.CreateVotePopup(SemiFunc.RunIsLobbyMenu(), SemiFunc.RunIsLobbyMenu());
                    break;
                case "maps":
                    Vote.HandleOnMapsRandomized(new EventData { CustomData = Names(arg) });
                    break;
                case "votes":
                    // For example, votes 1=Arctic, 2=Manor becomes {1: Arctic, 2: Manor}. An entry
                    // without = throws IndexOutOfRangeException, a non-numeric key throws
                    // FormatException and a repeated key throws ArgumentException, and all three
                    // are caught below.
                    Vote.HandleOnSyncVotes(new EventData
                    {
                        CustomData = Names(arg).Select(vote => vote.Split('=')).ToDictionary(vote => int.Parse(vote[0]), vote => vote[1].Trim())
                    });
                    break;
                case "open":
                    MenuManager.instance.PageOpen(Enum.Parse<MenuPageIndex>(arg, true));
                    break;
                case "close" when MenuManager.instance.PageCurrent() is MenuPage page:
                    MenuManager.instance.PageClose(page);
                    break;
                case "close":
                    break;
                case "frame":
                    // Pages settle first and then each coroutine takes one step. frame 0 does
                    // nothing, and a missing count is a FormatException.
                    for (int frame = int.Parse(arg); frame > 0; frame--)
                    {
                        MenuManager.instance.Update();
                        coroutines.RemoveAll(coroutine => !coroutine.MoveNext());
                    }

                    break;
                case "done":
                    // A coroutine runs to its first yield when it starts.
                    IEnumerator votingDone = Vote.OnVotingDone(arg);
                    // A coroutine that ends without yielding has already done all its work, so it
                    // is not kept.
                    if (votingDone.MoveNext())
                    {
                        coroutines.Add(votingDone);
                    }

                    break;
                default:
                    Console.WriteLine("unknown line: " + line);
                    break;
            }
        }
        catch (Exception e) when (e is FormatException or ArgumentException or IndexOutOfRangeException)
        {
            Console.WriteLine("could not read line: " + line);
        }

        return Screen();
    }

    private void LoadLevel(string name)
    {
        // Unfinished coroutines are dropped first so that a spin from the level before cannot step
        // on. The scene load then destroys every object that is not kept, the vote popup included.
        coroutines.Clear();
        SceneManager.LoadScene(name);
        // Only lobbymenu and lobby map to the shared Level objects, so only they can make
        // RunIsLobbyMenu or RunIsLobby true.
        RunManager.levelCurrent = name switch
        {
            "lobbymenu" => RunManager.levelLobbyMenu,
            "lobby" => RunManager.levelLobby,
            _ => Level.Named(name)
        };
        // Created after the scene load, so the load cannot destroy it; its Awake sets
        // GameDirector.instance, whose player list then holds one avatar.
        GameObject director = new("Game Director");
        director.AddComponent<GameDirector>().PlayerList.Add(director.AddComponent<PlayerAvatar>());
        MenuManager.instance.PageSetCurrent(MenuPageIndex.Main, null);
        if (SemiFunc.RunIsLobbyMenu())
        {
            MenuManager.instance.PageOpen(MenuPageIndex.Lobby);
        }
    }

    private static string[] Names(string list) =>
        list.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

    private static string Screen()
    {
        MenuPage? current = MenuManager.instance.PageCurrent();
        // is null tests the reference, while == null also treats a destroyed object as null. A
        // page destroyed while still current therefore shows its index followed by (destroyed).
        string page = current is null ? "none" : current.menuPageIndex + (current == null ? " (destroyed)" : "");
        MenuLib.MonoBehaviors.REPOPopupPage? popup = Vote.VotePopup;
        // closed covers Closing too, because a page only becomes Closed on the next frame;
        // destroyed means a level load destroyed the popup that VotePopup still holds.
        string vote = popup is null ? "none"
            : popup == null ? "destroyed"
            : popup.menuPage!.PageStateGet() is MenuPage.PageState.Closing or MenuPage.PageState.Closed ? "closed"
            : ReferenceEquals(current, popup.menuPage) ? "open as the current page"
            : "open on top";
        return "screen: page " + page + "; vote " + vote + " [" + string.Join(", ", Vote.VoteOptionButtons.Select(button => button.Label)) +
               "]; next map " + (Vote.NextMapLabel != null ? Vote.NextMapLabel.name : "none") +
               "; vote input " + (Vote.DisableInput ? "off" : "on");
    }
}
