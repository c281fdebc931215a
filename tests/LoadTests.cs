/*
 * Without running any command, checks that the plugin has logged its patch message and that
 * Harmony lists the plugin's Guid among the patch owners of all seven MapVotePlus and MenuManager
 * methods it targets.
 */
using System.Reflection;
using HarmonyLib;
using MapVotePlusUiFix;
using Xunit;
using Vote = MapVotePlus.MapVotePlus;

public class LoadTests : HostTest
{
    [Fact]
    public void LoadingThePluginPatchesEveryTarget()
    {
        Assert.Contains("[Info   :MapVotePlus UI Fix] MapVotePlus UI Fix 1.0.1 patches applied.", Output.ToString());
        MethodBase[] targets =
        {
            AccessTools.Method(typeof(Vote), "HandleOnSyncVotes"), AccessTools.Method(typeof(Vote), "GetLevels"),
            AccessTools.Method(typeof(Vote), "HandleOnMapsRandomized"), AccessTools.Method(typeof(MenuManager), "PageOpen"),
            AccessTools.Method(typeof(MenuManager), "Update"), AccessTools.Method(typeof(Vote), "CreateVotePopup"),
            AccessTools.Method(typeof(Vote), "OnVotingDone")
        };
        // Harmony.GetPatchInfo returns null for an unpatched method, so an unpatched target makes
        // this test fail with an exception. Contains still passes when other owners have also
        // patched it.
        Assert.All(targets, target => Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(target)!.Owners));
    }
}
