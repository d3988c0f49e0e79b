// Stand-in for the game's menu classes: plain pages and buttons that hold values; not the real game.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

public enum MenuPageIndex
{
    Main,
    Lobby,
    Escape,
    PopUp2
}

public class MenuManager : MonoBehaviour
{
    public static MenuManager instance;
    public List<MenuPage> allPages = new List<MenuPage>();
    public MenuPage currentMenuPage;
    public int popUpEffectCount;

    private void Awake()
    {
        instance = this;
    }

    public MenuPage PageOpen(MenuPageIndex index)
    {
        allPages.RemoveAll(p => p == null);
        GameObject pageObject = new GameObject("Menu Page " + index, typeof(RectTransform));
        pageObject.transform.SetParent(transform, false);
        ((RectTransform)pageObject.transform).sizeDelta = new Vector2(1280f, 720f);
        MenuPage page = pageObject.AddComponent<MenuPage>();
        page.menuPageIndex = index;
        GameObject header = new GameObject("Header", typeof(RectTransform));
        header.transform.SetParent(pageObject.transform, false);
        page.menuHeader = header.AddComponent<TextMeshProUGUI>();
        allPages.Add(page);
        currentMenuPage = page;
        switch (index)
        {
            case MenuPageIndex.Main:
                page.menuHeader.text = "MAIN MENU";
                pageObject.AddComponent<MenuPageMain>();
                break;
            case MenuPageIndex.Lobby:
                page.menuHeader.text = "LOBBY";
                pageObject.AddComponent<MenuPageLobby>();
                break;
            case MenuPageIndex.Escape:
                page.menuHeader.text = "PAUSED";
                pageObject.AddComponent<MenuPageEsc>();
                break;
            case MenuPageIndex.PopUp2:
                pageObject.AddComponent<MenuPageTwoOptions>();
                break;
        }
        return page;
    }

    public bool PageCheck(MenuPageIndex index)
    {
        foreach (MenuPage page in allPages)
        {
            if (page != null && page.menuPageIndex == index)
            {
                return true;
            }
        }
        return false;
    }

    public void PageCloseAll()
    {
        foreach (MenuPage page in allPages.ToArray())
        {
            if (page != null)
            {
                page.PageClose();
            }
        }
        allPages.Clear();
        currentMenuPage = null;
    }

    public void PagePopUpTwoOptions(MenuButtonPopUp menuButtonPopUp, string popUpHeader, string popUpHeaderLocalized, Color popUpHeaderColor, string popUpText, string popUpTextLocalized, string option1Text, string option1TextLocalized, string option2Text, string option2TextLocalized, bool richText)
    {
        MenuPage page = PageOpen(MenuPageIndex.PopUp2);
        page.menuHeader.text = popUpHeaderLocalized ?? popUpHeader;
        page.menuHeader.color = popUpHeaderColor;
        MenuPageTwoOptions popUp = page.GetComponent<MenuPageTwoOptions>();
        popUp.Setup(menuButtonPopUp, popUpTextLocalized ?? popUpText, option1TextLocalized ?? option1Text, option2TextLocalized ?? option2Text, richText);
    }

    public void MenuEffectPopUpOpen()
    {
        popUpEffectCount++;
    }

    public static MenuButton CreateButton(Transform parent, string label, Action action)
    {
        GameObject buttonObject = new GameObject("Menu Button - " + label, typeof(RectTransform));
        buttonObject.transform.SetParent(parent, false);
        MenuButton button = buttonObject.AddComponent<MenuButton>();
        button.buttonText = buttonObject.AddComponent<TextMeshProUGUI>();
        button.buttonText.text = label;
        button.action = action;
        return button;
    }
}

public class MenuPage : MonoBehaviour
{
    public MenuPageIndex menuPageIndex;
    public TextMeshProUGUI menuHeader;

    public void PageClose()
    {
        if (MenuManager.instance != null)
        {
            MenuManager.instance.allPages.Remove(this);
        }
        Destroy(gameObject);
    }
}

public class MenuButton : MonoBehaviour
{
    public TextMeshProUGUI buttonText;
    public Action action;

    public string Label => buttonText == null ? "" : Regex.Replace(buttonText.text ?? "", "<[^>]*>", "").Trim();

    public void OnSelect()
    {
        action?.Invoke();
    }
}

public class MenuButtonPopUp : MonoBehaviour
{
    public UnityEvent option1Event = new UnityEvent();
    public UnityEvent option2Event = new UnityEvent();
}

public class MenuPageTwoOptions : MonoBehaviour
{
    public MenuButtonPopUp menuButtonPopUp;
    public TextMeshProUGUI bodyTextMesh;
    public MenuButton option1Button;
    public MenuButton option2Button;

    public void Setup(MenuButtonPopUp popUp, string body, string option1, string option2, bool richText)
    {
        menuButtonPopUp = popUp;
        GameObject bodyObject = new GameObject("Body", typeof(RectTransform));
        bodyObject.transform.SetParent(transform, false);
        bodyTextMesh = bodyObject.AddComponent<TextMeshProUGUI>();
        bodyTextMesh.richText = richText;
        bodyTextMesh.text = body;
        option1Button = MenuManager.CreateButton(transform, option1, () => Choose(1));
        option2Button = MenuManager.CreateButton(transform, option2, () => Choose(2));
    }

    private void Choose(int option)
    {
        MenuButtonPopUp popUp = menuButtonPopUp;
        GetComponent<MenuPage>().PageClose();
        if (popUp != null)
        {
            (option == 1 ? popUp.option1Event : popUp.option2Event)?.Invoke();
        }
    }
}

public class MenuPageMain : MonoBehaviour
{
    private void Start()
    {
        MenuManager.CreateButton(transform, "Singleplayer", ButtonEventSinglePlayer);
        MenuManager.CreateButton(transform, "Host Game", ButtonEventHostGame);
        MenuManager.CreateButton(transform, "Play Random", ButtonEventPlayRandom);
        MenuLib.MenuAPI.RunMainMenuBuilders(transform);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ButtonEventSinglePlayer()
    {
        GameManager.instance.SetGameMode(0);
        RunManager run = RunManager.instance;
        run.SetLevel(run.levels[run.levelsCompleted % run.levels.Count]);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ButtonEventHostGame()
    {
        // PUN's CreateRoom takes a room name as its first argument; this call without one only
        // compiles against the stubbed PhotonNetwork.
        if (!PhotonNetwork.CreateRoom())
        {
            return;
        }
        GameManager.instance.SetGameMode(1);
        RunManager.instance.SetLevel(RunManager.instance.levelLobbyMenu);
    }

    // Joins the room; the host's level (its lobby menu) follows once in it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ButtonEventPlayRandom()
    {
        if (!PhotonNetwork.JoinRandomRoom())
        {
            return;
        }
        GameManager.instance.SetGameMode(1);
    }
}

public class MenuPageLobby : MonoBehaviour
{
    private void Start()
    {
        MenuManager.CreateButton(transform, "Start Game", ButtonStart);
        MenuLib.MenuAPI.RunLobbyMenuBuilders(transform);
    }

    public void ButtonStart()
    {
        RunManager run = RunManager.instance;
        run.SetLevel(run.levels[run.levelsCompleted % run.levels.Count]);
    }
}

public class MenuPageEsc : MonoBehaviour
{
    private void Start()
    {
        MenuManager.CreateButton(transform, "Continue", PageClose);
        MenuManager.CreateButton(transform, "Main Menu", () => RunManager.instance.SetLevel(RunManager.instance.levelMainMenu));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (SemiFunc.MenuLevel())
        {
            PageClose();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PageClose()
    {
        GetComponent<MenuPage>().PageClose();
    }
}
