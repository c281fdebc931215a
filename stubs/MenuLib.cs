// Stand-in for MenuLib: popup pages over the game's menu manager, opened as the current page or
// on top of it.
using System.Collections.Generic;
using MenuLib.MonoBehaviors;
using UnityEngine;

namespace MenuLib
{
    public static class MenuAPI
    {
        internal static readonly List<REPOPopupPage> PagesAddedOnTop = new();

        public static REPOPopupPage CreateREPOPopupPage(string headerText)
        {
            GameObject pageObject = new(headerText);
            MenuPage page = pageObject.AddComponent<MenuPage>();
            page.menuPageIndex = MenuPageIndex.Popup;
            page.PageStateSet(MenuPage.PageState.Closed);
            REPOPopupPage popup = pageObject.AddComponent<REPOPopupPage>();
            popup.menuPage = page;
            return popup;
        }

        public static void CloseAllPagesAddedOnTop()
        {
            foreach (REPOPopupPage popup in PagesAddedOnTop.ToArray())
            {
                popup.ClosePage(false);
            }
        }
    }
}

namespace MenuLib.MonoBehaviors
{
    public class REPOPopupPage : MonoBehaviour
    {
        public MenuPage? menuPage;

        // false makes this page current, with the page current before under it; true opens it on
        // top while the current page stays current.
        public void OpenPage(bool openOnTop)
        {
            if (!openOnTop)
            {
                MenuManager.instance.PageOpenOver(menuPage!);
                return;
            }

            MenuManager.instance.PageAdd(menuPage!);
            MenuAPI.PagesAddedOnTop.Remove(this);
            MenuAPI.PagesAddedOnTop.Add(this);
        }

        public void ClosePage(bool closePagesAddedOnTop)
        {
            MenuAPI.PagesAddedOnTop.Remove(this);
            MenuManager.instance.PageClose(menuPage!);
            if (closePagesAddedOnTop)
            {
                MenuAPI.CloseAllPagesAddedOnTop();
            }
        }
    }
}
