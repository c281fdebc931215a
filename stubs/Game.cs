// Stand-in for the game itself: its run state, menu manager and pages, game director and levels.
// The host program sets the role, this game's levels and the level that is loaded.
using System.Collections.Generic;
using UnityEngine;

public static class RunManager
{
    public static bool multiplayer;
    public static bool masterClient;
    public static List<Level> levels = new();
    public static Level? levelCurrent;
    public static Level levelLobbyMenu = Level.Named("Lobby Menu");
    public static Level levelLobby = Level.Named("Lobby");
}

public static class SemiFunc
{
    public static bool IsMasterClient() => RunManager.multiplayer && RunManager.masterClient;

    public static bool IsMasterClientOrSingleplayer() => !RunManager.multiplayer || RunManager.masterClient;

    // The truck lobby between levels.
    public static bool RunIsLobby() => RunManager.levelCurrent == RunManager.levelLobby;

    // The lobby menu before a run.
    public static bool RunIsLobbyMenu() => RunManager.levelCurrent == RunManager.levelLobbyMenu;
}

public class Level : ScriptableObject
{
    public static Level Named(string name) => new() { name = name };
}

public class PlayerAvatar : MonoBehaviour
{
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance = null!;
    public List<PlayerAvatar> PlayerList = new();

    private void Awake()
    {
        instance = this;
    }
}

public enum MenuPageIndex
{
    Main,
    Lobby,
    Intro,
    LobbyJoining,
    Escape,
    Settings,
    Popup
}

public class MenuPage : MonoBehaviour
{
    public enum PageState
    {
        Opening,
        Active,
        Closing,
        Closed
    }

    public MenuPageIndex menuPageIndex;
    internal MenuPage? pageUnderThisPage;
    private PageState currentPageState = PageState.Closed;

    public void PageStateSet(PageState pageState)
    {
        currentPageState = pageState;
        enabled = pageState != PageState.Closed;
    }

    public PageState PageStateGet() => currentPageState;
}

public class MenuPageLobby : MonoBehaviour
{
    public static MenuPageLobby instance = null!;

    private void Awake()
    {
        instance = this;
    }
}

public class MenuManager : MonoBehaviour
{
    public enum MenuState
    {
        ActivateCurrentMenuPage,
        NoPage
    }

    public static MenuManager instance = null!;
    private MenuPageIndex currentMenuPageIndex;
    private int currentMenuState = (int) MenuState.NoPage;
    private MenuPage? currentMenuPage;
    private readonly List<MenuPage> pages = new();

    private void Awake()
    {
        instance = this;
    }

    // Opens the page a player asks for, over the current one.
    public MenuPage PageOpen(MenuPageIndex menuPageIndex)
    {
        GameObject pageObject = new(menuPageIndex + " page");
        MenuPage page = pageObject.AddComponent<MenuPage>();
        page.menuPageIndex = menuPageIndex;
        if (menuPageIndex == MenuPageIndex.Lobby)
        {
            pageObject.AddComponent<MenuPageLobby>();
        }

        PageOpenOver(page);
        return page;
    }

    // Makes the page current, with the page current before under it.
    internal void PageOpenOver(MenuPage page)
    {
        PageAdd(page);
        if (!ReferenceEquals(currentMenuPage, page))
        {
            page.pageUnderThisPage = currentMenuPage;
        }

        PageSetCurrent(page.menuPageIndex, page);
    }

    public void PageSetCurrent(MenuPageIndex menuPageIndex, MenuPage? menuPage)
    {
        currentMenuPageIndex = menuPageIndex;
        currentMenuPage = menuPage;
        currentMenuState = (int) (menuPage is null ? MenuState.NoPage : MenuState.ActivateCurrentMenuPage);
    }

    public MenuPage? PageCurrent() => currentMenuPage;

    internal void PageAdd(MenuPage page)
    {
        if (!pages.Contains(page))
        {
            pages.Add(page);
        }

        page.PageStateSet(MenuPage.PageState.Opening);
    }

    // Closes a page; when it was current, the page under it becomes current again.
    public void PageClose(MenuPage page)
    {
        page.PageStateSet(MenuPage.PageState.Closing);
        if (ReferenceEquals(page, currentMenuPage))
        {
            MenuPage? under = page.pageUnderThisPage;
            PageSetCurrent(under is null ? MenuPageIndex.Main : under.menuPageIndex, under);
        }
    }

    // Each frame, opening pages finish opening and closing pages finish closing.
    public void Update()
    {
        pages.RemoveAll(page => page == null);
        foreach (MenuPage page in pages)
        {
            if (page.PageStateGet() == MenuPage.PageState.Opening)
            {
                page.PageStateSet(MenuPage.PageState.Active);
            }
            else if (page.PageStateGet() == MenuPage.PageState.Closing)
            {
                page.PageStateSet(MenuPage.PageState.Closed);
            }
        }
    }
}
