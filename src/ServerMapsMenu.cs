/*
 * Downloads the server's level list and shows it in pages of 21 buttons, seven per row, with
 * search, paging, a selected-level menu, rename and delete. LoadActLevels fetches the list through
 * HttpClient, or on WebGL through a UnityWebRequest coroutine, and keeps it in serverLevels and
 * searchedLevels. ShowLevelsToScreen then builds one ServerLevelButton per entry of the current
 * page. Next, Previous and Search rebuild the page from searchedLevels, which Search refills by
 * filtering serverLevels locally without a new request. Each ServerLevelButton reads the static
 * page and maxButtonPerPage to place itself, and a successful delete reloads everything from the
 * first page.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Color = UnityEngine.Color;
using Object = UnityEngine.Object;
using IOPath = System.IO.Path;


/// <summary>
/// One entry of the getlevels response. OwnerName and Name make up the button label and the search
/// text, and IsPlayed decides whether the Pipe child stays visible.
/// </summary>
public class LevelToListViewModel
{
    public string Id { get; set; }
    public string Name { get; set; }
    public float RatingRate { get; set; }
    public int RatingCount { get; set; }
    public string OwnerName { get; set; }
    public int StepNumber { get; set; }
    public bool IsPlayed { get; set; }
}

/// <summary>
/// Body for Rename. Only Id and Name carry the change, and Content is sent empty.
/// </summary>
public class LevelViewModel
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Content { get; set; }
}

/// <summary>
/// Two instances take part per level. The one built with new is kept in the menu's list and owns
/// Entity for deletion. The copy added as a component to Entity receives the clicks and is what the
/// selected-level menu works on.
/// </summary>
public class ServerLevelButton : LevelButtonClass
{
    public LevelToListViewModel level { get; private set; }
    private GameObject Entity;
    /// <summary>
    /// Static and reassigned by every constructor from the prefab's parent, so all buttons share
    /// the menus found last; Rename and the delete methods use them.
    /// </summary>
    private static ServerSelectedLevelMenu serverSelectedLevelMenu;
    private static ServerMapsMenu serverMapsMenu;

    public ServerLevelButton(GameObject entityPrefab, int SerialNumber, LevelToListViewModel level, GameObject parent)
    {
        serverSelectedLevelMenu = entityPrefab.transform.parent.Find("Button_menu").GetComponent<ServerSelectedLevelMenu>();
        serverMapsMenu = entityPrefab.transform.parent.GetComponent<ServerMapsMenu>();

        // One-based slot within the current page. For SerialNumber 23 on page 1: 23 + 1 - 1 * 21 =
        // 3.
        var numberInPage = SerialNumber + 1 - ServerMapsMenu.page * ServerMapsMenu.maxButtonPerPage;
        this.level = level;

        Vector3 position = CalculatePosition(numberInPage);

        Entity = Instantiate(entityPrefab);
        Entity.name = $"level_{level.Name} {SerialNumber}";

        // Text beállítása (TMP)
        Entity.transform.Find("Text").GetComponent<TextMeshProUGUI>().text =
            $"{level.OwnerName} -- {level.Name}";

        // Szülő beállítása
        Entity.transform.SetParent(parent.transform);
        // The position is set in world space after SetParent. The fixed size and a local scale of
        // one are then forced, because parenting can leave a different local scale.
        Entity.transform.position = position;
        Entity.GetComponent<RectTransform>().sizeDelta = new Vector2(151.5f, 171.5f);
        Entity.transform.localScale = new Vector3(1f, 1f, 1f);

        // Button komponens elérése
        this.button = Entity.GetComponent<Button>();

        // ButtonScript komponens hozzáadása és OnClick bekötése
        ServerLevelButton script = Entity.AddComponent<ServerLevelButton>();
        script.button = button;
        script.Entity = Entity;
        script.level = level;

        button.onClick.AddListener(() => script.OnClick());

        // Levels not yet played get their Pipe child hidden; a prefab without a Pipe child is left
        // as is.
        Transform pipeTransform = this.Entity.transform.Find("Pipe");
        if (pipeTransform != null && !level.IsPlayed)
        {
            pipeTransform.gameObject.SetActive(false);
            
        }
    }

    /// <summary>
    /// Runs on the component added to Entity, whose parent is the menu object, and opens the
    /// selected-level menu for this button.
    /// </summary>
    public override void OnClick()
    {
        transform.parent.GetComponent<ServerMapsMenu>().ButtonMenuAppear(this);
    }

    /// <summary>
    /// Turns the one-based slot into a grid cell, seven columns and three rows per 21-button page.
    /// Slot 3 becomes index 2, column 2, row 0, giving (-24, 35, 90). Slot 8 becomes column 0, row
    /// 1, giving (-72, 10, 90).
    /// </summary>
    private Vector3 CalculatePosition(int numberInPage)
    {
        numberInPage--;
        var xpos = (numberInPage % 7);
        
        var ypos = (numberInPage / 7);

        return new Vector3(-72 + xpos * 24, 35 - ypos * 25, 90);
    }

    /// <summary>
    /// Destroying Entity also removes the component added to it. Entity is set to null, so a second
    /// call does nothing.
    /// </summary>
    public void Delete()
    {
        if (Entity != null)
        {
            Object.Destroy(Entity);
            Entity = null;
        }
    }

    /// <summary>
    /// Sends DELETE level/{Id} with the authorized client. On success the button is removed and the
    /// menu reloads from the first page; otherwise the status code is shown.
    /// </summary>
    public async Task FinalDelete()
    {
        var response = await LoginMenu.AuthClient.DeleteAsync(@"level/" + level.Id);

        if (response.IsSuccessStatusCode)
        {
            Delete();
            serverMapsMenu.Delete();
        }
        else
        {
            serverMapsMenu.WriteTextWithOkMenu($"Deleting level failed: {response.StatusCode}", Color.red, 650, 650, 40);
        }
    }

    /// <summary>
    /// Same deletion through UnityWebRequest, with the bearer token set by hand. A failure shows
    /// the response body instead of the status code.
    /// </summary>
    public IEnumerator FinalDeleteWeb()
    {
        using (UnityWebRequest www = UnityWebRequest.Delete(ApiClient.baseUrl + "/level/" + level.Id))
        {
            www.SetRequestHeader("Authorization", "Bearer " + LoginMenu.Token.Token);

            yield return www.SendWebRequest();

            if (www.result == UnityWebRequest.Result.Success)
            {
                Delete();
                serverMapsMenu.Delete();
            }
            else
            {
                serverMapsMenu.WriteTextWithOkMenu($"Deleting level failed: {www.downloadHandler.text}", Color.red, 650, 650, 40);
            }
        }
    }

    /// <summary>
    /// Sends a PUT to "level" with the Id and the new name. The local level, the object name, the
    /// label and the selected-level menu's text change only inside the callback passed to SendData.
    /// </summary>
    public async Task Rename(string newName)
    {
        LevelViewModel data = new LevelViewModel();
        data.Name = newName;
        data.Content = "";
        data.Id = level.Id;

        serverSelectedLevelMenu.SendData(data, "level", CrudMethods.Put, json =>
        {

            level.Name = newName;
            Entity.name = $"level_{newName} {buttonNumber}";
            Entity.transform.Find("Text").GetComponent<TextMeshProUGUI>().text =
            $"{level.OwnerName} -- {level.Name}";

            serverSelectedLevelMenu.RenameTextChange(newName);
        }, "Rename failed");
    }
}

public class ServerMapsMenu : Menu
{
    /// <summary>
    /// Holds only the buttons of the page on screen; DeleteActLevels empties it.
    /// </summary>
    List<ServerLevelButton> level_buttons;
    /// <summary>
    /// Recorded in Start, so the arrows can be put back after being moved off-screen.
    /// </summary>
    Vector3 prevButtonPos;

    Vector3 nextButtonPos;

    Vector3 buttonMenuPos;
    Vector3 newMapMenuPos;
    GameObject newMapMenu;

    /// <summary>
    /// Zero-based page index. It is static so ServerLevelButton can read it when placing itself.
    /// </summary>
    public static int page { get; private set; }
    int allLevelCount;
    /// <summary>
    /// Last zero-based page index, recomputed whenever a list is counted. It is a float, compared
    /// with the int page in NextClick.
    /// </summary>
    float maxPage;
    public static int maxButtonPerPage {
        get
        {
            return 21;
        }
    }
    MyLevelButton selectedButton;
    Transform textInput;

    GameObject searcher;
    public static string path { get; private set; }

    List<LevelToListViewModel> serverLevels;
    List<LevelToListViewModel> searchedLevels;

    /// <summary>
    /// Initializes the selected-level menu first and makes sure the local MyLevels folder exists,
    /// then caches children and positions. level_buttons is created before Appear or DisAppear
    /// runs, since DisAppear calls DeleteActLevels over it.
    /// </summary>
    void Start()
    {
        transform.Find("Button_menu").GetComponent<ServerSelectedLevelMenu>().Init();

        path = IOPath.Combine(Application.persistentDataPath, "MyLevels");
        if (!System.IO.Directory.Exists(path))
        {
            System.IO.Directory.CreateDirectory(path);
        }

        base.Start();
        newMapMenu = transform.Find("NewMap_menu").gameObject;
        textInput = newMapMenu.transform.Find("Name_input");
        searcher = transform.Find("Searcher").gameObject;

        prevButtonPos = transform.Find("Previous").gameObject.transform.position;
        nextButtonPos = transform.Find("Next").gameObject.transform.position;
        newMapMenuPos = newMapMenu.gameObject.transform.position;

        level_buttons = new List<ServerLevelButton>();

        if (Menu.actMenu == Menu.Menus.serverMaps)
        {
            Appear();
        }
        else
        {
            DisAppear();
        }

    }
    public override void Appear()
    {
        base.Appear();
        StartCoroutine(AppearRoutine());
    }

    /// <summary>
    /// Resets the search text and the page, hides Previous and both sub-menus, then loads with
    /// isFirst set so Next is decided from the count.
    /// </summary>
    IEnumerator AppearRoutine() 
    {
        searcher.GetComponent<TMP_InputField>().text = "";
        page = 0;

        PreviousDisAppear();
        ButtonMenuDisAppear();
        NewMapMenuDisAppear();
        
        LoadingIconAppear();
        yield return LoadActLevels("", true);
    }

    /// <summary>
    /// The level buttons are destroyed before the menu itself is hidden.
    /// </summary>
    public override void DisAppear()
    {
        DeleteActLevels();
        base.DisAppear();
    }

    /// <summary>
    /// An empty keyword is replaced by a fixed path segment, so the route always has a last
    /// segment. A non-success status shows an error and throws instead of returning an empty list.
    /// </summary>
    public async Task<List<LevelToListViewModel>> GetAllFromServer(string keyword = "")
    {
        HttpResponseMessage response;
        if (keyword == "")
        {
            response = await LoginMenu.AuthClient.GetAsync(@"level/getlevels/aerwwegtaergfshzjwtwhtzjehrtz");
        }else
        {
            response = await LoginMenu.AuthClient.GetAsync(@"level/getlevels/" + keyword);
        }
        if (response.IsSuccessStatusCode)
        {
            string json = await response.Content.ReadAsStringAsync();
            var levels = JsonConvert.DeserializeObject<IEnumerable<LevelToListViewModel>>(json);
            return levels.ToList();
        }
        else
        {
            LoadingIconDisappear();
            WriteTextWithOkMenu(string.Format("Downloading levels failed: {0}", response.StatusCode),
                Color.red, 650, 650, 40);
            throw new Exception("I have a bad feeling about this..");
        }
    }

    /// <summary>
    /// The callback gets null on either a transport failure or a JSON failure. The caller then
    /// keeps whatever list it had; a failed request also shows an error.
    /// </summary>
    public IEnumerator GetAllFromServerWeb(Action<List<LevelToListViewModel>> callback, string keyword)
    {
        if (keyword == "")
        {
            keyword = "aerwwegtaergfshzjwtwhtzjehrtz";
        }

        using (UnityWebRequest www = UnityWebRequest.Get(ApiClient.baseUrl + @"/level/getlevels/" + keyword))
        {
            // The token is attached only when logged in, so the list can be fetched without an
            // account.
            if (LoginMenu.isLoggedIn) { www.SetRequestHeader("Authorization", "Bearer " + LoginMenu.Token.Token); }

            yield return www.SendWebRequest();

            if (www.result == UnityWebRequest.Result.Success)
            {
                string json = www.downloadHandler.text;
                try
                {
                    var levels = JsonConvert.DeserializeObject<IEnumerable<LevelToListViewModel>>(json);
                    callback(levels.ToList());
                }
                catch (Exception)
                {
                    callback(null);
                }
            }
            else
            {
                LoadingIconDisappear();
                WriteTextWithOkMenu("Downloading levels failed: " + www.downloadHandler.text, Color.red, 650, 650, 40);
                callback(null);
            }
        }
    }

    /// <summary>
    /// Starts from an empty serverLevels. On WebGL the coroutine returns before the data arrives,
    /// so searchedLevels is first set to the empty list and then to the downloaded one inside the
    /// callback; a null result keeps both empty. On other platforms the call awaits, and a failed
    /// download throws out of this method.
    /// </summary>
    async Task LoadActLevels(string keyword = "", bool isFirst = false)
    {
        LoadingIconAppear();
        serverLevels = new List<LevelToListViewModel>();
        if (Application.platform == RuntimePlatform.WebGLPlayer)
        {
            StartCoroutine(GetAllFromServerWeb(info =>
        {

            if (info != null)
            {
                serverLevels = info;
                searchedLevels = serverLevels;
                ShowLevelsToScreen(serverLevels);
                NextByCount();
            }

        }, keyword));

        }
        else
        {
            serverLevels = await GetAllFromServer(keyword);
            ShowLevelsToScreen(serverLevels);
            NextByCount();
        }
        searchedLevels = serverLevels;
        

        // Next is shown only when the level count is above one page. It is decided once the list
        // has arrived and ShowLevelsToScreen has counted it.
        void NextByCount()
        {
            // Only the first load and the reload after a deletion pass isFirst; Search and the
            // arrows decide Next themselves.
            if (isFirst)
            {
                if (allLevelCount <= maxButtonPerPage)
                {
                    NextDisAppear();
                }
                else
                {
                    NextAppear();
                }
            }
        }
    }

    private void ShowLevelsToScreen(List<LevelToListViewModel> serverLevels)
    {
        allLevelCount = serverLevels.Count();
        // Last page index. For 50 levels, ceil(50 / 21) - 1 = 2, so the pages are 0 to 2.
        maxPage = Mathf.Ceil(allLevelCount / (float)ServerMapsMenu.maxButtonPerPage) - 1f;

        // Number of buttons on this page. For 50 levels on page 2: min(21, 50 - 42) = 8, so
        // indices 42 to 49 are built.
        var allActCount = Mathf.Min(maxButtonPerPage, serverLevels.Count() - maxButtonPerPage * page);
        var startAt = maxButtonPerPage * page;

        for (int i = startAt; i < startAt + allActCount; i++)
        {
            LevelToListViewModel level = serverLevels[i];
            // Each button is a copy of the "Level 0" child used as a template, parented to this
            // menu.
            level_buttons.Add(new ServerLevelButton(transform.Find("Level 0").gameObject, i, level, gameObject));
        }

        LoadingIconDisappear();
    }

    void DeleteActLevels()
    {
        // Destroys the on-screen objects and forgets them, so the list holds only the shown page.
        foreach (ServerLevelButton b in level_buttons)
        {
            b.Delete();
        }
        level_buttons.Clear();
    }

    /// <summary>
    /// Moves forward and hides Next on the last page. For 50 levels maxPage is 2, so going from
    /// page 1 to 2 hides it. The page is rebuilt from searchedLevels, so paging keeps the search
    /// filter.
    /// </summary>
    public void NextClick()
    {
        page++;
        PreviousAppear();
        if (page == maxPage)
        {
            NextDisAppear();
        }
        DeleteActLevels();
        ShowLevelsToScreen(searchedLevels);
    }

    /// <summary>
    /// Mirror of NextClick. Previous hides at page 0, and Next always comes back, since moving down
    /// never lands past the last page.
    /// </summary>
    public void PreviousClick()
    {
        page--;
        if (page == 0)
        {
            PreviousDisAppear();
        }
        NextAppear();
        DeleteActLevels();
        ShowLevelsToScreen(searchedLevels);
    }

    void NextAppear()
    {
        transform.Find("Next").gameObject.transform.position = nextButtonPos;
    }

    void PreviousAppear()
    {
        transform.Find("Previous").gameObject.transform.position = prevButtonPos;
    }

    void NextDisAppear()
    {
        // Off-screen position; NextAppear restores the one recorded in Start.
        transform.Find("Next").gameObject.transform.position = new Vector3(0, 1000, 0);
    }

    void PreviousDisAppear()
    {
        transform.Find("Previous").gameObject.transform.position = new Vector3(0, 1000, 0);
    }

    /// <summary>
    /// Sets the base ButtonToggle flag and toggles each level button, ignoring any exception. It
    /// also resets the base buttons' state and locks the search field while a dialog is open.
    /// </summary>
    void ButtonsDisable()
    {
        ButtonToggle = true;
        foreach (ServerLevelButton b in level_buttons)
        {
            try
            {
                b.ToggleButton();
            }
            catch { }
        }
        foreach (ButtonClass b in buttons)
        {
            b.ResetButtonState();
        }

        searcher.GetComponent<TMP_InputField>().interactable = false;
    }

    /// <summary>
    /// Clears the flag and reopens the search field.
    /// </summary>
    void ButtonsEnable()
    {
        ButtonToggle = false;
        searcher.GetComponent<TMP_InputField>().interactable = true;
    }

    public void ButtonMenuDisAppear()
    {
        transform.Find("Button_menu").GetComponent<SelectedLevelMenu>().DisAppear();
        ButtonsEnable();
    }

    /// <summary>
    /// Opens the selected-level menu for the clicked button and locks the list behind it.
    /// </summary>
    public void ButtonMenuAppear(ServerLevelButton selectedButton)
    {
        transform.Find("Button_menu").GetComponent<ServerSelectedLevelMenu>().Appear(selectedButton);
        ButtonsDisable();
    }

    /// <summary>
    /// Reloads with an empty keyword from the first page, so any active search filter is dropped
    /// after a deletion and Next and Previous are decided again.
    /// </summary>
    public async void Delete()
    {
        ButtonMenuDisAppear();
        DeleteActLevels();
        page = 0;
        PreviousDisAppear();
        LoadActLevels("", true);
    }

    public void NewMapMenuAppear()
    {
        newMapMenu.transform.position = newMapMenuPos;
        // SetAsLastSibling makes the menu draw above this menu's other children. The name field is
        // then cleared and focused.
        newMapMenu.transform.SetAsLastSibling();
        ButtonsDisable();

        textInput.GetComponent<TMP_InputField>().text = "";
        UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(textInput.gameObject);
    }

    public void NewMapMenuDisAppear()
    {
        newMapMenu.transform.position = new Vector3(0, 1000, 0);
        ButtonsEnable();
    }

    /// <summary>
    /// Filters the full downloaded list, not the previous result, by the button label "Owner --
    /// Name", ignoring case; an empty keyword matches every level. For the keyword "maz", the label
    /// "owner -- Maze" matches. It then shows page 0, and shows Next only when more than 21 levels
    /// match.
    /// </summary>
    public void Search()
    {
        DeleteActLevels();
        PreviousDisAppear();

        page = 0;
        var keyword = searcher.GetComponent<TMP_InputField>().text;

        searchedLevels = serverLevels.Where(x => (x.OwnerName + " -- " + x.Name).Contains(keyword, StringComparison.OrdinalIgnoreCase)).ToList();
        allLevelCount = searchedLevels.Count();
        maxPage = Mathf.Ceil(allLevelCount / (float)ServerMapsMenu.maxButtonPerPage) - 1f;
        
        ShowLevelsToScreen(searchedLevels);

        if(allLevelCount <= maxButtonPerPage)
        {
            NextDisAppear();
        }
        else
        {
            NextAppear();
        }
    }
}
