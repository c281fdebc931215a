/*
 * Replaces MapVotePlus's vote-sync handler on clients: the host's votes are copied into the local
 * vote dictionary, the won map is cleared and the button labels are refreshed, while the local
 * level and option lists stay untouched. The patch applies only when Plugin.ClientFixesReady is
 * true, and on any exception the original handler runs instead.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using ExitGames.Client.Photon;

namespace MapVotePlusUiFix
{
    /// <summary>
    /// MapVotePlus's OnSyncVotes clears this client's map list and vote buttons.
    /// Keep both on the client.
    /// </summary>
    [HarmonyPatch]
    internal static class ClientVoteSyncPatch
    {
        static bool Prepare() { return Plugin.ClientFixesReady; }

        static MethodBase TargetMethod() { return Plugin.HandleOnSyncVotesMethod; }

        static bool Prefix(EventData data)
        {
            if (SemiFunc.IsMasterClient()) return true; // Host uses its own state fully.
            // A payload that isn't a Dictionary<int, string> is left to the original handler.
            if (!(data.CustomData is Dictionary<int, string> hostVotes)) return true;

            try
            {
                var myVotes = VoteState.Votes();
                if (myVotes == null) return true;

                int levelCount = VoteState.Levels().Count;
                int optionCount = VoteState.OptionLevels().Count;

                // Clearing first makes the local votes match the host's exactly; a vote the host
                // dropped would otherwise linger.
                myVotes.Clear();
                foreach (var kv in hostVotes) myVotes[kv.Key] = kv.Value;

                // The target is null because the field and the method are static.
                Plugin.WonMapField.SetValue(null, null);
                Plugin.UpdateButtonLabelsMethod.Invoke(null, null);

                if (levelCount > 0 || optionCount > 0)
                {
                    Plugin.Log.LogInfo("Host vote sync (" + hostVotes.Count + " votes): kept this client's map list (" + levelCount + ") and vote buttons (" + optionCount + ") that MapVotePlus would have cleared.");
                }
                return false; // Skip MapVotePlus's own handler.
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("Vote sync handling failed, using MapVotePlus's: " + exception.Message);
                return true; // Fall back to the original behavior.
            }
        }
    }
}
