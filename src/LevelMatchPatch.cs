/*
 * After the level list is built without re-randomizing, compares the host's expected map names
 * with the names of the returned levels and warns about any that are absent. The returned list is
 * never changed, and exceptions are only logged.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace MapVotePlusUiFix
{
    /// <summary>
    /// Logs any map on the host's list that this game doesn't have.
    /// </summary>
    [HarmonyPatch]
    internal static class LevelMatchPatch
    {
        static bool Prepare() { return Plugin.ClientFixesReady; }

        static MethodBase TargetMethod() { return Plugin.GetLevelsMethod; }

        static void Postfix(bool reRandomize, List<Level> __result)
        {
            if (reRandomize || __result == null) return;
            try
            {
                var levelsExpected = VoteState.Levels();
                // An empty expected list leaves nothing to compare against.
                if (levelsExpected.Count == 0) return;

                var have = new HashSet<string>(__result.Where(level => level != null).Select(level => level.name));
                // Names must match exactly. For example, expected A, B, C against returned A, C
                // gives missing [B].
                var missing = levelsExpected.Where(name => !have.Contains(name)).ToList();
                if (missing.Count > 0)
                {
                    Plugin.Log.LogWarning("The host's map list names " + missing.Count + " map(s) this game does not have: " + string.Join(", ", missing) + ". They are left out of this vote list.");
                }
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("Map list check failed: " + exception.Message);
            }
        }
    }
}
