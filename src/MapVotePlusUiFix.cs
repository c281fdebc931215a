/*
 * Patches the MapVotePlus map-vote popup through Harmony so that it behaves inside the game's
 * menus and on clients that depend on the host's map list. Plugin resolves MapVotePlus,
 * MenuManager and MenuPage members by reflection and installs no patch unless the UI members
 * exist; the client vote-list parts also need ClientFixesReady. VoteState holds the shared static
 * bookkeeping: which popup was built from which list, a pending reopen stamped with its scene, and
 * scene tokens for a finished vote and a map-list request. The host's list enters through
 * ClientMapSyncPatch, which opens the popup or defers it, and MenuPageOpenPatch closes the popup
 * and defers it when another page opens. PendingVotePatch polls after each MenuManager.Update to
 * reopen a deferred popup, CreateVotePopupPatch repairs state before each popup build and records
 * it afterwards, and VoteEndPatch marks the vote as over and can skip the end animation on a
 * client.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using MenuLib;
using MenuLib.MonoBehaviors;
using UnityEngine;

namespace MapVotePlusUiFix;

/// <summary>
/// BepInEx entry point. Both dependencies are hard, so this plugin loads only when MapVotePlus and
/// MenuLib are present and after them.
/// </summary>
[BepInPlugin(Guid, "MapVotePlus UI Fix", "1.0.1")]
[BepInDependency("RAMP.MapVotePlus", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("nickklmao.menulib", BepInDependency.DependencyFlags.HardDependency)]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Used both as the BepInEx plugin id and as the Harmony instance id in Awake.
    /// </summary>
    public const string Guid = "talreza.mapvoteplusuifix";

    /// <summary>
    /// Assigned first thing in Awake, so patches may log only after Awake has run.
    /// </summary>
    internal static ManualLogSource Log = null!;

    /// <summary>
    /// Each member in this block is resolved once, during static initialisation, and is null when
    /// the name is not found; Awake and ClientFixesReady test these nulls before any patch
    /// dereferences them with !.
    /// </summary>
    internal static readonly System.Type? MapVoteType = AccessTools.TypeByName("MapVotePlus.MapVotePlus");
    internal static readonly FieldInfo? VotePopupField = AccessTools.Field(MapVoteType, "VotePopup");
    internal static readonly FieldInfo? VoteLevelsField = AccessTools.Field(MapVoteType, "CurrentVoteLevels");
    internal static readonly FieldInfo? HideInMenuField = AccessTools.Field(MapVoteType, "HideInMenu");
    /// <summary>
    /// Private MenuManager and MenuPage state, read directly because the menu logic below depends
    /// on the current page index, state and object.
    /// </summary>
    internal static readonly FieldInfo? CurrentMenuPageField = AccessTools.Field(typeof(MenuManager), "currentMenuPageIndex");
    internal static readonly FieldInfo? CurrentMenuStateField = AccessTools.Field(typeof(MenuManager), "currentMenuState");
    internal static readonly FieldInfo? CurrentMenuPageObjectField = AccessTools.Field(typeof(MenuManager), "currentMenuPage");
    internal static readonly FieldInfo? PageUnderThisPageField = AccessTools.Field(typeof(MenuPage), "pageUnderThisPage");
    internal static readonly MethodInfo? CreateVotePopupMethod = AccessTools.Method(MapVoteType, "CreateVotePopup");
    internal static readonly FieldInfo? DisableInputField = AccessTools.Field(MapVoteType, "DisableInput");
    internal static readonly FieldInfo? PageStateField = AccessTools.Field(typeof(MenuPage), "currentPageState");

    // Members used by the client vote list fixes.
    internal static readonly FieldInfo? CurrentVotesField = AccessTools.Field(MapVoteType, "CurrentVotes");
    internal static readonly FieldInfo? VoteOptionButtonsField = AccessTools.Field(MapVoteType, "VoteOptionButtons");
    internal static readonly FieldInfo? OwnVoteLevelField = AccessTools.Field(MapVoteType, "OwnVoteLevel");
    internal static readonly FieldInfo? WonMapField = AccessTools.Field(MapVoteType, "WonMap");
    internal static readonly FieldInfo? OnPlayerConnectedField = AccessTools.Field(MapVoteType, "OnPlayerConnected");
    internal static readonly MethodInfo? ResetMethod = AccessTools.Method(MapVoteType, "Reset");
    internal static readonly MethodInfo? UpdateButtonLabelsMethod = AccessTools.Method(MapVoteType, "UpdateButtonLabels");
    internal static readonly MethodInfo? CreateNextMapLabelMethod = AccessTools.Method(MapVoteType, "CreateNextMapLabel");
    internal static readonly MethodInfo? OnVotingDoneMethod = AccessTools.Method(MapVoteType, "OnVotingDone");
    internal static readonly MethodInfo? HandleOnSyncVotesMethod = AccessTools.Method(MapVoteType, "HandleOnSyncVotes");
    internal static readonly MethodInfo? GetLevelsMethod = AccessTools.Method(MapVoteType, "GetLevels");
    internal static readonly MethodInfo? GetEligibleOptionsMethod = AccessTools.Method(MapVoteType, "GetEligibleOptions");
    internal static readonly System.Type? VoteOptionButtonType = AccessTools.TypeByName("MapVotePlus.VoteOptionButton");
    internal static readonly PropertyInfo? OptionLevelProperty = AccessTools.Property(VoteOptionButtonType, "Level");
    internal static readonly System.Type? VotesDictionaryType = AccessTools.TypeByName("MapVotePlus.VotesDictionary");
    internal static readonly FieldInfo? VotesValuesField = AccessTools.Field(VotesDictionaryType, "Values");
    /// <summary>
    /// REPOLib's RaiseMasterClient value is the target that RequestMapList hands to RaiseEvent.
    /// </summary>
    internal static readonly System.Type? NetworkingEventsType = AccessTools.TypeByName("REPOLib.Modules.NetworkingEvents");
    internal static readonly FieldInfo? RaiseMasterClientField = AccessTools.Field(NetworkingEventsType, "RaiseMasterClient");

    /// <summary>
    /// Re-evaluated on every read. When it is false, PendingVotePatch and VoteEndPatch stay
    /// unpatched through Prepare, and the other patches skip their client-only steps.
    /// </summary>
    internal static bool ClientFixesReady =>
        PageStateField is not null &&
        CurrentVotesField is not null &&
        VoteOptionButtonsField is not null &&
        OwnVoteLevelField is not null &&
        WonMapField is not null &&
        OnPlayerConnectedField is not null &&
        ResetMethod is not null &&
        UpdateButtonLabelsMethod is not null &&
        CreateNextMapLabelMethod is not null &&
        OnVotingDoneMethod is not null &&
        HandleOnSyncVotesMethod is not null &&
        GetLevelsMethod is not null &&
        OptionLevelProperty is not null &&
        VotesValuesField is not null &&
        RaiseMasterClientField is not null &&
        DisableInputField is not null &&
        GetEligibleOptionsMethod is not null;

    private void Awake()
    {
        Log = Logger;
        // These are the members that every patch uses, so a missing one stops the plugin before
        // PatchAll and nothing is patched at all.
        if (MapVoteType is null || VotePopupField is null || VoteLevelsField is null || HideInMenuField is null ||
            CurrentMenuPageField is null || CurrentMenuStateField is null || CurrentMenuPageObjectField is null ||
            PageUnderThisPageField is null || CreateVotePopupMethod is null)
        {
            Logger.LogError("MapVotePlus 1.3.1 UI members missing; patch not installed.");
            return;
        }

        // Missing client members only disable part of the behaviour, so patching continues.
        if (!ClientFixesReady)
        {
            Logger.LogWarning("MapVotePlus 1.3.1 vote members missing; client vote list fixes are off.");
        }

        try
        {
            // Applies every [HarmonyPatch] class in this assembly, including those whose Prepare
            // returns false; Harmony skips those.
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
            Logger.LogInfo("MapVotePlus UI Fix 1.0.1 patches applied.");
        }
        catch (System.Exception e)
        {
            Logger.LogError("MapVotePlus UI patch failed: " + e);
        }
    }

    /// <summary>
    /// True only when a MenuManager exists, its current page index equals page and it is in the
    /// ActivateCurrentMenuPage state; while a page is still opening or closing this returns false.
    /// </summary>
    internal static bool IsMenuOpenOn(MenuPageIndex page)
    {
        MenuManager manager = MenuManager.instance;
        return manager != null &&
               (MenuPageIndex) CurrentMenuPageField!.GetValue(manager)! == page &&
               (int) CurrentMenuStateField!.GetValue(manager)! == (int) MenuManager.MenuState.ActivateCurrentMenuPage;
    }

    // True while a page other than the lobby page or the vote popup is the current menu page.
    internal static bool IsAnotherMenuOpen()
    {
        MenuManager manager = MenuManager.instance;
        // With no manager, or with menus not in the active state, no other menu counts as open.
        if (manager == null || (int) CurrentMenuStateField!.GetValue(manager)! != (int) MenuManager.MenuState.ActivateCurrentMenuPage)
        {
            return false;
        }

        if ((MenuPageIndex) CurrentMenuPageField!.GetValue(manager)! == MenuPageIndex.Lobby)
        {
            return false;
        }

        // An index other than Lobby with no page object is also treated as nothing open.
        MenuPage? currentPage = CurrentMenuPageObjectField!.GetValue(manager) as MenuPage;
        if (currentPage == null)
        {
            return false;
        }

        REPOPopupPage? popup = VotePopupField!.GetValue(null) as REPOPopupPage;
        // When no vote popup exists, any non-lobby current page counts as another menu; otherwise
        // only a page that is not the popup's own page counts.
        return popup == null || currentPage != popup.menuPage;
    }

    internal static bool HideVoteInLobby()
    {
        // HideInMenu is a static ConfigEntry<bool> in MapVotePlus; the cast throws if the field
        // holds anything else.
        return ((ConfigEntry<bool>) HideInMenuField!.GetValue(null)!).Value;
    }

    internal static void OpenVote(bool inMenu, bool inLobby)
    {
        // CreateVotePopup is the method that CreateVotePopupPatch patches, so this reflective call
        // also runs that patch's Prefix and Postfix.
        CreateVotePopupMethod!.Invoke(null, new object[] { inMenu, inLobby });
    }

    internal static string CurrentMenuName()
    {
        MenuManager manager = MenuManager.instance;
        // Returns "none" without a manager; the result only feeds Defer reasons and log text.
        return manager == null ? "none" : ((MenuPageIndex) CurrentMenuPageField!.GetValue(manager)!).ToString();
    }
}

// Mirrors the map list this client actually holds, and the scene it is the current vote for.
internal static class VoteState
{
    /// <summary>
    /// Written only by RecordBuiltPopup after each CreateVotePopup. BuiltFrom is a fresh copy, so
    /// later changes to MapVotePlus's level list do not alter it, and BuiltAt is in real-time
    /// seconds for the end-of-vote log.
    /// </summary>
    internal static REPOPopupPage? BuiltPopup;
    internal static List<string> BuiltFrom = new();
    internal static float BuiltAt;

    /// <summary>
    /// A deferred reopen. Defer sets all three, and PendingVotePatch and VoteEndPatch clear
    /// Pending.
    /// </summary>
    internal static bool Pending;
    internal static string PendingReason = "";
    internal static object? PendingScene;

    // Set when the vote finishes, to the scene it finished in.
    internal static object? VoteEndedScene;

    // Set when this client asked the host for its map list, to the scene it asked in.
    internal static object? RequestedScene;

    // The current GameDirector tells which scene a stored token belongs to.
    internal static object? Scene => GameDirector.instance;

    /// <summary>
    /// Both sides are typed object, so == compares references: a token matches only while
    /// GameDirector.instance is the very object it was taken from. A null token never matches, even
    /// when instance is also null.
    /// </summary>
    internal static bool InThisScene(object? token) => token is not null && token == Scene;

    internal static List<string> Levels()
    {
        // Returns MapVotePlus's own list object, not a copy, or a new empty list when the field is
        // null or holds another type.
        return Plugin.VoteLevelsField!.GetValue(null) as List<string> ?? new List<string>();
    }

    // The maps this client's open popup actually offers (VoteOptionButtonsField).
    internal static List<string> OptionLevels()
    {
        List<string> levels = new();
        // A null field, or a value that is not an IList, yields an empty list.
        if (Plugin.VoteOptionButtonsField!.GetValue(null) is not IList buttons)
        {
            return levels;
        }

        foreach (object? button in buttons)
        {
            if (button is null)
            {
                continue;
            }

            // Buttons whose Level is not a string are skipped, so the result can be shorter than
            // the button list.
            if (Plugin.OptionLevelProperty!.GetValue(button) is string level)
            {
                levels.Add(level);
            }
        }

        return levels;
    }

    internal static Dictionary<int, string>? Votes()
    {
        object? currentVotes = Plugin.CurrentVotesField!.GetValue(null);
        // Null when MapVotePlus holds no vote object; otherwise the Values dictionary, whose Count
        // the end-of-vote log reports as the number of players who voted.
        return currentVotes is null ? null : Plugin.VotesValuesField!.GetValue(currentVotes) as Dictionary<int, string>;
    }

    internal static bool IsOpen(REPOPopupPage? popup)
    {
        // Unity's overloaded == also treats a destroyed popup or page as null, so a destroyed
        // popup reads as closed, and so does a disabled page.
        if (popup == null || popup.menuPage == null || !popup.menuPage.enabled)
        {
            return false;
        }

        if (Plugin.PageStateField == null)
        {
            // Without the page-state field, an enabled page is assumed to be open.
            return true;
        }

        MenuPage.PageState state = (MenuPage.PageState) Plugin.PageStateField.GetValue(popup.menuPage)!;
        // Opening and Active both count as open; only Closed and Closing do not.
        return state != MenuPage.PageState.Closed && state != MenuPage.PageState.Closing;
    }

    internal static bool BuiltFromSame(List<string> list)
    {
        REPOPopupPage? popup = Plugin.VotePopupField!.GetValue(null) as REPOPopupPage;
        // Requires the popup MapVotePlus now holds to be the very object recorded at build time
        // and the lists to match in order. Example: built from [A, B], then given [B, A], this
        // returns false and the caller rebuilds.
        return popup != null && BuiltPopup != null && popup == BuiltPopup && BuiltFrom.SequenceEqual(list);
    }

    internal static void Defer(string reason)
    {
        // Overwrites any earlier pending reopen, and stamps the current scene so that
        // PendingVotePatch drops the request once the scene changes.
        Pending = true;
        PendingScene = Scene;
        PendingReason = reason;
    }

    // Asks the host to send the map list again.
    internal static void RequestMapList()
    {
        object? onPlayerConnected = Plugin.OnPlayerConnectedField!.GetValue(null);
        object? target = Plugin.RaiseMasterClientField!.GetValue(null);
        // Without both the event object and the target, nothing is sent and the caller still
        // records the request as made.
        if (onPlayerConnected == null || target == null)
        {
            return;
        }

        System.Type targetType = target.GetType();
        // Looks up the RaiseEvent overload that takes (object, the target's runtime type,
        // SendOptions); when none matches, raiseEvent is null and nothing is sent.
        MethodInfo? raiseEvent = AccessTools.Method(onPlayerConnected.GetType(), "RaiseEvent",
            new[] { typeof(object), targetType, typeof(SendOptions) });
        raiseEvent?.Invoke(onPlayerConnected, new object[] { "", target, SendOptions.SendReliable });
    }
}

// Applies the host's map list on a client and opens or defers the vote popup built from it.
[HarmonyPatch]
internal static class ClientMapSyncPatch
{
    /// <summary>
    /// Patches MapVotePlus's HandleOnMapsRandomized, which receives the host's map list as a Photon
    /// event.
    /// </summary>
    static MethodBase TargetMethod() => AccessTools.Method(Plugin.MapVoteType!, "HandleOnMapsRandomized")!;

    static bool Prefix(EventData data)
    {
        // On the host or in singleplayer, returning false skips the original as well, so neither
        // this code nor MapVotePlus handles the event there.
        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            return false;
        }

        if (data.CustomData is not string[] names)
        {
            // Only a payload that is not a string array reaches MapVotePlus's own handler
            // unchanged.
            return true;
        }

        try
        {
            if (names.Length == 0)
            {
                // An empty list here would erase the maps this client built its own vote from.
                int held = VoteState.Levels().Count;
                if (held > 0)
                {
                    Plugin.Log.LogInfo("Ignored an empty map list from the host; kept this client's " + held + " map(s).");
                }
                return false;
            }

            // Once this scene's vote is over, a late list is dropped so that it cannot rebuild the
            // popup.
            if (VoteState.InThisScene(VoteState.VoteEndedScene))
            {
                return false; // this client's vote already ended; the list no longer applies
            }

            // Copied into a new list so that MapVotePlus's level list does not share the event's
            // array.
            List<string> list = new(names);
            Plugin.VoteLevelsField!.SetValue(null, list);

            // RunIsLobbyMenu is the lobby menu scene and RunIsLobby is the truck lobby; the two
            // branches open the popup with different CreateVotePopup flags.
            if (SemiFunc.RunIsLobbyMenu())
            {
                if (Plugin.HideVoteInLobby())
                {
                    return false;
                }

                REPOPopupPage? existing = Plugin.VotePopupField!.GetValue(null) as REPOPopupPage;
                // Example: the popup was built from the same three maps and is still opening or
                // active, so nothing is rebuilt; a closed popup with the same list is rebuilt.
                if (VoteState.BuiltFromSame(list) && VoteState.IsOpen(existing))
                {
                    return false; // the popup being shown already offers exactly the host's maps
                }

                // The popup is opened only on top of an active lobby page; otherwise
                // PendingVotePatch opens it later.
                if (Plugin.IsMenuOpenOn(MenuPageIndex.Lobby))
                {
                    Plugin.OpenVote(true, true);
                }
                else
                {
                    VoteState.Defer(Plugin.CurrentMenuName() + " menu");
                    Plugin.Log.LogInfo("Host map list arrived while this player was not on the lobby page (menu: " +
                                       Plugin.CurrentMenuName() + "); the vote opens when the lobby page is showing.");
                }
            }
            else if (SemiFunc.RunIsLobby())
            {
                // In the truck, a matching list skips the rebuild even if the popup is closed.
                if (VoteState.BuiltFromSame(list))
                {
                    return false; // already showing the host's list
                }

                if (!Plugin.IsAnotherMenuOpen())
                {
                    REPOPopupPage? existing = Plugin.VotePopupField!.GetValue(null) as REPOPopupPage;
                    // -1 means the popup held now is not the one recorded at the last build, so
                    // there is no earlier build to report.
                    int builtFrom = existing != null && existing == VoteState.BuiltPopup ? VoteState.BuiltFrom.Count : -1;
                    Plugin.OpenVote(false, false);
                    if (builtFrom >= 0)
                    {
                        Plugin.Log.LogInfo("Host map list arrived after this client built its truck vote from " +
                                           builtFrom + " map(s); rebuilt it with the host's " + list.Count + " maps.");
                    }
                }
                else
                {
                    VoteState.Defer(Plugin.CurrentMenuName() + " menu");
                    Plugin.Log.LogInfo("Host map list arrived while the " + Plugin.CurrentMenuName() +
                                       " menu was open; the vote opens when that menu closes.");
                }
            }
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError("Client map sync UI failed: " + e);
        }

        return false; // replaces the original entirely
    }
}

// Closes the vote popup when another menu page opens, and defers reopening it in the lobby menu.
[HarmonyPatch(typeof(MenuManager), "PageOpen")]
internal static class MenuPageOpenPatch
{
    /// <summary>
    /// Runs before other prefixes on PageOpen, so the popup is already closed when they see the new
    /// page.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    static void Prefix(MenuPageIndex menuPageIndex)
    {
        // These pages leave the vote popup alone.
        if (menuPageIndex == MenuPageIndex.Lobby || menuPageIndex == MenuPageIndex.Intro ||
            menuPageIndex == MenuPageIndex.LobbyJoining)
        {
            return;
        }

        try
        {
            REPOPopupPage? popup = Plugin.VotePopupField!.GetValue(null) as REPOPopupPage;
            if (popup == null)
            {
                return;
            }

            // Read before ClosePage, because afterwards the popup is Closing and IsOpen would
            // report false.
            bool wasOpen = Plugin.ClientFixesReady && VoteState.IsOpen(popup);
            // Closes any existing popup, open or not, whenever a page outside the list above
            // opens.
            popup.ClosePage(false);

            // A reopen is queued only in the lobby menu, with the vote visible there and not yet
            // ended in this scene; in the truck the popup simply stays closed.
            if (wasOpen && SemiFunc.RunIsLobbyMenu() && !Plugin.HideVoteInLobby() && !VoteState.InThisScene(VoteState.VoteEndedScene))
            {
                VoteState.Defer(menuPageIndex.ToString() + " menu");
            }
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("Could not close vote popup on menu change: " + e.Message);
        }
    }
}

// Reopens a deferred vote popup once the menu it was waiting on closes.
// Prepare keeps the patch off while the client fixes are off.
[HarmonyPatch(typeof(MenuManager), "Update")]
internal static class PendingVotePatch
{
    /// <summary>
    /// Harmony leaves the class unpatched when Prepare returns false.
    /// </summary>
    static bool Prepare() => Plugin.ClientFixesReady;

    /// <summary>
    /// Runs after every MenuManager.Update, so the Pending check comes first and keeps idle frames
    /// cheap.
    /// </summary>
    static void Postfix()
    {
        if (!VoteState.Pending)
        {
            return;
        }

        try
        {
            // Example: a request deferred in the lobby menu, followed by a level load, holds the
            // old GameDirector, so it no longer matches and is dropped.
            if (!VoteState.InThisScene(VoteState.PendingScene) || VoteState.InThisScene(VoteState.VoteEndedScene))
            {
                VoteState.Pending = false; // scene changed, or this scene's vote already ended
                return;
            }

            MenuManager manager = MenuManager.instance;
            if (manager == null)
            {
                // Without a manager the request stays pending and is checked again next frame.
                return;
            }

            MenuPage? currentPage = Plugin.CurrentMenuPageObjectField!.GetValue(manager) as MenuPage;

            if (SemiFunc.RunIsLobbyMenu())
            {
                if (Plugin.HideVoteInLobby())
                {
                    VoteState.Pending = false;
                    return;
                }

                // Keeps waiting while any other page is current, or while the lobby page is still
                // opening.
                if (currentPage == null || !Plugin.IsMenuOpenOn(MenuPageIndex.Lobby))
                {
                    return; // still waiting for the lobby page
                }

                // Cleared before opening, so a throw from OpenVote cannot retry every frame; the
                // catch also clears it.
                VoteState.Pending = false;
                if (VoteState.IsOpen(Plugin.VotePopupField!.GetValue(null) as REPOPopupPage))
                {
                    return;
                }

                Plugin.Log.LogInfo("Reopened the lobby vote after the " + VoteState.PendingReason + " closed.");
                Plugin.OpenVote(true, true);
            }
            else if (SemiFunc.RunIsLobby())
            {
                // In the truck the vote opens only once no menu page is current at all.
                if (currentPage != null)
                {
                    return; // a menu page is still open
                }

                VoteState.Pending = false;
                // No rebuild when the popup MapVotePlus holds was already built from the current
                // level list.
                if (VoteState.BuiltFromSame(VoteState.Levels()))
                {
                    return;
                }

                Plugin.Log.LogInfo("Opened the truck vote after the " + VoteState.PendingReason + " closed.");
                Plugin.OpenVote(false, false);
            }
            else
            {
                VoteState.Pending = false; // some other scene; nothing to reopen
            }
        }
        catch (System.Exception e)
        {
            VoteState.Pending = false;
            Plugin.Log.LogWarning("Pending vote check failed: " + e.Message);
        }
    }
}

// Our fixes to CreateVotePopup themselves.
[HarmonyPatch]
internal static class CreateVotePopupPatch
{
    /// <summary>
    /// Patches MapVotePlus's CreateVotePopup, which OpenVote calls and MapVotePlus calls itself.
    /// </summary>
    static MethodBase TargetMethod() => AccessTools.Method(Plugin.MapVoteType!, "CreateVotePopup")!;

    static void Prefix(bool isInMenu, bool isInLobby)
    {
        // Both repairs run before the original builds the popup: the input flag first, then the
        // stale popup reference.
        ClearStuckVoteInput(isInLobby);
        ClearDestroyedPopup(isInMenu, isInLobby);
    }

    // Clears a DisableInput flag left set by a vote animation that never finished.
    static void ClearStuckVoteInput(bool isInLobby)
    {
        if (Plugin.DisableInputField == null)
        {
            return;
        }

        // Without the client fixes this only runs for the master client opening the lobby vote.
        if (!Plugin.ClientFixesReady)
        {
            // Without the client fixes, this clear is limited to the master client opening the
            // lobby vote.
            if (!isInLobby || !SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }
        }

        // A vote whose end animation belongs to this scene keeps its flag.
        if (VoteState.InThisScene(VoteState.VoteEndedScene))
        {
            return; // this scene's own vote has ended; the flag belongs to it
        }

        try
        {
            // A missing, non-bool or false flag needs nothing.
            if (Plugin.DisableInputField!.GetValue(null) is not bool busy || !busy)
            {
                return;
            }

            Plugin.DisableInputField.SetValue(null, false);
            Plugin.Log.LogWarning("MapVotePlus DisableInput was still true when " +
                                  (isInLobby ? "the lobby opened" : "a new vote opened") +
                                  "; a vote animation from an earlier scene never finished. Cleared it so " +
                                  "Start and the vote buttons respond.");
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("Vote input check failed: " + e.Message);
        }
    }

    // Drops a popup reference whose native object was destroyed, so CreateVotePopup builds a new one.
    static void ClearDestroyedPopup(bool isInMenu, bool isInLobby)
    {
        try
        {
            REPOPopupPage? popup = Plugin.VotePopupField!.GetValue(null) as REPOPopupPage;
            // is null is a plain reference test, so a destroyed popup still gets past it.
            if (popup is null)
            {
                return;
            }

            MenuPage? page = popup.menuPage;
            // Unity's overloaded != returns false for a destroyed object, so only a reference to a
            // destroyed popup gets past this check.
            if (popup != null)
            {
                return; // still alive
            }

            string detail = "it had no page under it, so nothing would have changed";
            // The pattern match tests only the reference, so under may be destroyed; the Unity ==
            // on the next line tells the two cases apart for the log.
            if (page is not null && Plugin.PageUnderThisPageField!.GetValue(page) is MenuPage under)
            {
                MenuPageIndex index = under.menuPageIndex;
                string state = under == null ? "destroyed" : "live";
                detail = "MenuLib would have made a " + state + " " + index + " page current and locked the lobby buttons";
            }

            Plugin.VotePopupField!.SetValue(null, null);
            Plugin.Log.LogInfo("Cleared vote popup destroyed by a level load (CreateVotePopup isInMenu=" +
                               isInMenu + ", isInLobby=" + isInLobby + "); " + detail + ".");
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("Stale vote popup check failed: " + e.Message);
        }
    }

    static void Postfix(bool isInLobby)
    {
        // The popup is recorded before the focus guard can reopen it, so BuiltPopup is the object
        // CreateVotePopup produced.
        RecordBuiltPopup();
        GuardLobbyFocus(isInLobby);
    }

    // Records the popup and the list this client built it from, and asks the host for its own
    // list when this client built one without it.
    static void RecordBuiltPopup()
    {
        if (!Plugin.ClientFixesReady)
        {
            return;
        }

        try
        {
            // Taken before the copy so that the request check below sees the exact list this popup
            // was built from.
            List<string> built = VoteState.Levels();
            VoteState.BuiltPopup = Plugin.VotePopupField!.GetValue(null) as REPOPopupPage;
            VoteState.BuiltFrom = new List<string>(built);
            VoteState.BuiltAt = Time.realtimeSinceStartup;

            // Asks at most once per scene: RequestedScene then matches the current scene. Example:
            // a client entering the truck with no maps yet builds an empty popup and sends one
            // request, and a second empty build in the same scene sends nothing.
            if (built.Count == 0 && !SemiFunc.IsMasterClientOrSingleplayer() && SemiFunc.RunIsLobby() &&
                !VoteState.InThisScene(VoteState.RequestedScene) && !VoteState.InThisScene(VoteState.VoteEndedScene))
            {
                VoteState.RequestedScene = VoteState.Scene;
                VoteState.RequestMapList();
                Plugin.Log.LogInfo("Built the truck vote before the host's map list arrived; asked the host to send it again.");
            }
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("Vote popup bookkeeping failed: " + e.Message);
        }
    }

    // When the lobby vote popup became the current menu page, gives focus back to the lobby page
    // and reopens the popup on top of it.
    static void GuardLobbyFocus(bool isInLobby)
    {
        // Only the lobby vote, opened in the lobby menu scene, can take focus from the lobby page.
        if (!isInLobby || !SemiFunc.RunIsLobbyMenu())
        {
            return;
        }

        try
        {
            MenuManager manager = MenuManager.instance;
            MenuPageLobby lobby = MenuPageLobby.instance;
            REPOPopupPage? popup = Plugin.VotePopupField!.GetValue(null) as REPOPopupPage;
            if (manager == null || lobby == null || popup == null)
            {
                return;
            }

            MenuPage? lobbyPage = lobby.GetComponent<MenuPage>();
            MenuPageIndex current = (MenuPageIndex) Plugin.CurrentMenuPageField!.GetValue(manager)!;
            MenuPage? currentPage = Plugin.CurrentMenuPageObjectField!.GetValue(manager) as MenuPage;
            // Acts only when the popup's own page is current and the index is not Lobby; every
            // other state is left as it is.
            if (lobbyPage == null || current == MenuPageIndex.Lobby || currentPage != popup.menuPage)
            {
                return;
            }

            Plugin.Log.LogWarning("Lobby vote popup opened as the current page (index " + (int) current +
                                  "), which locks the lobby buttons. Giving focus back to the lobby page.");
            // The lobby page becomes current again, so its buttons take input.
            manager.PageSetCurrent(MenuPageIndex.Lobby, lobbyPage);
            // Clearing the page under the popup leaves closing the popup with no page to make
            // current in place of the lobby.
            Plugin.PageUnderThisPageField!.SetValue(popup.menuPage, null);
            // Reopened so it shows on top of the lobby, then forced Active rather than left
            // opening.
            popup.OpenPage(true);
            popup.menuPage!.PageStateSet(MenuPage.PageState.Active);
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("Lobby focus check failed: " + e.Message);
        }
    }
}

// Logs how the vote ended and, on a client whose spin options cannot reach the winner,
// ends the vote without MapVotePlus's end-of-vote animation.
[HarmonyPatch]
internal static class VoteEndPatch
{
    static bool Prepare() => Plugin.ClientFixesReady;

    /// <summary>
    /// Patches MapVotePlus's OnVotingDone coroutine; its IEnumerator result can be replaced through
    /// __result.
    /// </summary>
    static MethodBase TargetMethod() => Plugin.OnVotingDoneMethod!;

    static bool Prefix(string winningMap, ref IEnumerator __result)
    {
        // Set before the try, so the vote counts as ended for this scene even if the checks below
        // throw.
        VoteState.VoteEndedScene = VoteState.Scene;
        VoteState.Pending = false; // nothing left to reopen: this client's vote is over
        try
        {
            bool isHost = SemiFunc.IsMasterClientOrSingleplayer();

            List<string> options = VoteState.OptionLevels();
            // The "Random" option is left out of the count of maps this machine offered.
            int nonRandom = options.Count(level => level != "Random");
            int voted = VoteState.Votes()?.Count ?? 0;
            int players = GameDirector.instance != null ? GameDirector.instance.PlayerList.Count : 0;
            // A non-null OwnVoteLevel means this machine cast a vote.
            bool voteWasLocal = Plugin.OwnVoteLevelField!.GetValue(null) != null;

            REPOPopupPage? popup = Plugin.VotePopupField!.GetValue(null) as REPOPopupPage;
            // The build time is reported only when the popup MapVotePlus holds is the one
            // RecordBuiltPopup recorded.
            string builtWhen = popup != null && popup == VoteState.BuiltPopup
                ? (Time.realtimeSinceStartup - VoteState.BuiltAt).ToString("0.0") + " s"
                : "an unknown time";

            Plugin.Log.LogInfo("Vote ended on " + winningMap + " (" + (isHost ? "host" : "client") + "): " +
                               voted + " of " + players + " players voted; this machine's list had " +
                               nonRandom + " map(s); it voted: " + (voteWasLocal ? "yes" : "no") +
                               "; its vote popup was built " + builtWhen + " earlier.");

            // The host always runs the original; a client runs it too when winningMap is null or
            // the winner is reachable by the spin.
            if (!isHost && winningMap != null && !SpinCanFinish(winningMap, out string why))
            {
                Plugin.Log.LogWarning("Vote winner " + winningMap + ": " + why + " (this client's list: " + string.Join(", ", options) +
                                      "); MapVotePlus's end-of-vote animation would never finish. Ended the vote without it.");
                // Returning false with a replaced __result makes MapVotePlus's caller get this
                // coroutine instead of the original's.
                __result = EndVoteWithoutSpin(winningMap);
                return false;
            }
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("Vote end check failed: " + e.Message);
        }

        return true; // run the original untouched
    }

    // Returns false when no spin option matches the winner or the option search throws.
    static bool SpinCanFinish(string winningMap, out string why)
    {
        why = "";
        // WonMap is set before GetEligibleOptions runs; EndVoteWithoutSpin sets it again if this
        // check fails.
        Plugin.WonMapField!.SetValue(null, winningMap);

        // GetEligibleOptions may change VoteOptionButtons; its former contents are restored below.
        IList? buttons = Plugin.VoteOptionButtonsField!.GetValue(null) as IList;
        // Snapshot of the button objects, taken before the call so that they can be put back.
        List<object>? before = buttons == null ? null : new List<object>(buttons.Cast<object>());

        IList? options;
        try
        {
            options = Plugin.GetEligibleOptionsMethod!.Invoke(null, null) as IList;
            if (options != null)
            {
                // Copied so that restoring the buttons below cannot change the options being
                // searched, even if both are the same list.
                options = new List<object>(options.Cast<object>());
            }
        }
        catch (TargetInvocationException e)
        {
            // Reflection wraps the real exception, so the inner type is named when there is one.
            why = "MapVotePlus's GetEligibleOptions threw " + (e.InnerException ?? e).GetType().Name;
            return false;
        }
        finally
        {
            // Restored only when the count changed; a call that swaps contents but keeps the count
            // is left as it is.
            if (buttons != null && before != null && buttons.Count != before.Count)
            {
                buttons.Clear();
                foreach (object option in before)
                {
                    buttons.Add(option);
                }
            }
        }

        // No options, or a single one, is treated as an end the animation can reach.
        if (options == null || options.Count <= 1)
        {
            return true;
        }

        foreach (object? option in options)
        {
            // Matches on the option's Level string. Example: options [A, B, Random] with winner C
            // gives "not among this client's 3 spin options".
            if (option != null && Plugin.OptionLevelProperty!.GetValue(option) as string == winningMap)
            {
                return true;
            }
        }

        why = "not among this client's " + options.Count + " spin options";
        return false;
    }

    /// <summary>
    /// Being an iterator, none of this runs until the caller first advances it; everything then
    /// runs in that one step and the sequence ends.
    /// </summary>
    static IEnumerator EndVoteWithoutSpin(string winningMap)
    {
        Plugin.WonMapField!.SetValue(null, winningMap);
        // Input is re-enabled directly, because the animation that would do it never runs.
        Plugin.DisableInputField!.SetValue(null, false);

        // The next-map label and page closing apply only in the truck lobby; in other scenes only
        // the reset below runs.
        if (SemiFunc.RunIsLobby())
        {
            try
            {
                Plugin.CreateNextMapLabelMethod!.Invoke(null, new object[] { winningMap });
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Next map label failed: " + e.Message);
            }

            REPOPopupPage? popup = Plugin.VotePopupField!.GetValue(null) as REPOPopupPage;
            if (popup != null)
            {
                popup.ClosePage(true);
            }

            // Closes MenuLib pages added on top as well, so none remain over the game after the
            // vote.
            MenuAPI.CloseAllPagesAddedOnTop();
        }

        // Runs outside any try, so a failing Reset surfaces from the coroutine itself.
        Plugin.ResetMethod!.Invoke(null, null);
        yield break;
    }
}
