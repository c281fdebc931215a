// Stand-in for the MapVotePlus mod: the map vote popup, its votes and its end-of-vote animation,
// as far as the plug-in reads and patches them.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using MenuLib;
using MenuLib.MonoBehaviors;
using REPOLib.Modules;
using UnityEngine;

namespace MapVotePlus
{
    public class VotesDictionary
    {
        public Dictionary<int, string> Values = new();
    }

    public class VoteOptionButton
    {
        public VoteOptionButton(string level)
        {
            Level = level;
            Label = level;
        }

        // A level name, or "Random".
        public string Level { get; }
        public string Label { get; set; }
    }

    public static class MapVotePlus
    {
        public const string RandomOption = "Random";

        public static REPOPopupPage? VotePopup;
        public static List<string> CurrentVoteLevels = new();
        public static ConfigEntry<bool> HideInMenu = new(false);
        public static bool DisableInput;
        public static VotesDictionary CurrentVotes = new();
        public static List<VoteOptionButton> VoteOptionButtons = new();
        public static string? OwnVoteLevel;
        public static string? WonMap;
        public static NetworkedEvent OnPlayerConnected = new("OnPlayerConnected");
        public static GameObject? NextMapLabel;

        // Builds the vote popup from the map list and opens it. A popup held in VotePopup is
        // reused, whatever became of it.
        public static void CreateVotePopup(bool isInMenu, bool isInLobby)
        {
            if (VotePopup is null)
            {
                VotePopup = MenuAPI.CreateREPOPopupPage("Vote for the next map");
            }

            HashSet<string> have = new(GetLevels(false).Select(level => level.name));
            VoteOptionButtons = CurrentVoteLevels.Where(have.Contains).Select(level => new VoteOptionButton(level)).ToList();
            VoteOptionButtons.Add(new VoteOptionButton(RandomOption));
            UpdateButtonLabels();
            VotePopup.OpenPage(false);
        }

        public static List<Level> GetLevels(bool reRandomize)
        {
            List<Level> levels = new(RunManager.levels);
            if (reRandomize)
            {
                System.Random random = new();
                levels = levels.OrderBy(_ => random.Next()).ToList();
            }

            return levels;
        }

        public static void HandleOnMapsRandomized(EventData data)
        {
            CurrentVoteLevels = new List<string>((string[]) data.CustomData!);
            bool inMenu = SemiFunc.RunIsLobbyMenu();
            CreateVotePopup(inMenu, inMenu);
        }

        public static void HandleOnSyncVotes(EventData data)
        {
            foreach (DictionaryEntry vote in (IDictionary) data.CustomData!)
            {
                CurrentVotes.Values[(int) vote.Key] = (string) vote.Value!;
            }

            CurrentVoteLevels.Clear();
            VoteOptionButtons.Clear();
            UpdateButtonLabels();
        }

        public static void UpdateButtonLabels()
        {
            foreach (VoteOptionButton button in VoteOptionButtons)
            {
                button.Label = button.Level + " (" + VoteCount(button.Level) + ")" + (button.Level == WonMap ? " WON" : "");
            }
        }

        // The options the spin runs over: the buttons with the most votes.
        public static List<VoteOptionButton> GetEligibleOptions()
        {
            int most = VoteOptionButtons.Select(button => VoteCount(button.Level)).DefaultIfEmpty(0).Max();
            return VoteOptionButtons.Where(button => VoteCount(button.Level) == most).ToList();
        }

        // The end-of-vote animation: one spin step a frame until the spin stops on the winner.
        public static IEnumerator OnVotingDone(string winningMap)
        {
            DisableInput = true;
            List<VoteOptionButton> options = GetEligibleOptions();
            if (options.Count > 1)
            {
                int step = 0;
                while (options[step % options.Count].Level != winningMap)
                {
                    step++;
                    yield return null;
                }
            }

            WonMap = winningMap;
            UpdateButtonLabels();
            if (SemiFunc.RunIsLobby())
            {
                CreateNextMapLabel(winningMap);
                VotePopup?.ClosePage(true);
            }

            DisableInput = false;
            Reset();
        }

        public static void CreateNextMapLabel(string levelName)
        {
            NextMapLabel = new GameObject("Next map: " + levelName);
        }

        public static void Reset()
        {
            CurrentVotes.Values.Clear();
            OwnVoteLevel = null;
            WonMap = null;
            CurrentVoteLevels.Clear();
            VoteOptionButtons.Clear();
        }

        private static int VoteCount(string level) => CurrentVotes.Values.Values.Count(vote => vote == level);
    }
}
