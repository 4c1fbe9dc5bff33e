/*
 * Main menu screen: on Start it attaches the PvP client and the WebStorage that GameLevelButton
 * uses on WebGL, parks the find-opponent panel off screen, and creates the shared ApiClient. Its
 * buttons start a generated game, open the profile or server-level menus, or show the find panel,
 * and its static handlers close dialogs on whichever menu is toggled.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;

public class MainMenu : Menu
{
    private GameObject findMenu;
    private Vector3 findMenuPos;

    PvpClient pvpClient;

    public static ApiClient apiClient;



    public WebStorage storage { get; private set; }



    [SerializeField]
    public ProfileMenu profileMainMenu;

    [SerializeField]
    public ServerMapsMenu serverLevelsMenu;


    /// <summary>
    /// findMenu's real position is saved before it is moved to y 3000, so FindOpponent can bring it
    /// back and FindOpponentCancel can hide it again.
    /// </summary>
    new protected virtual void Start()
    {
        pvpClient = gameObject.AddComponent<PvpClient>();

        findMenu = transform.Find("FindMenu").gameObject; findMenuPos = findMenu.transform.position;
        findMenu.transform.position = new Vector3(0, 3000, 0);

        storage = gameObject.AddComponent<WebStorage>();

        base.Start();
        if (Menu.actMenu == Menus.main)
            this.Appear();
        else
            this.DisAppear();


       apiClient = new ApiClient(this);
    }

    /// <summary>
    /// A WebGL build leaves full screen instead of calling Application.Quit.
    /// </summary>
    public void QuitGame()
    {
        if (Application.platform == RuntimePlatform.WebGLPlayer)
            Screen.fullScreen = false;
        else
            Application.Quit();
    }


    public void Generate()
    {
        Menu.ButtonToggle = false;
        this.LoadingIconAppear();

        SceneManager.LoadSceneAsync("Game");
         
        CarManager.SetGenerateLevel(true);
    }


    public async void PvP() 
    { 
        WriteTextWithOkMenu("PvP mode is currently under development.", Color.black);
    }

    public void FindOpponent()
    {
        findMenu.transform.position = findMenuPos;
        this.LoadingIconAppear();
    }

    public void FindOpponentCancel()
    { 
        findMenu.transform.position = new Vector3(0, 3000, 0);
        this.LoadingIconDisappear();

        pvpClient.FindOpponentCancel();
    }

    public void Account()
    {
        this.DisAppear();
        profileMainMenu.Appear();
    }

    /// <summary>
    /// The menu swap is passed as a callback to ApiClient.CheckServerAndRun, started as a coroutine
    /// on this menu.
    /// </summary>
    public void ServerLevels()
    {
        StartCoroutine(apiClient.CheckServerAndRun(() =>
        {
            this.DisAppear();
            serverLevelsMenu.Appear();
        }));
    }

    public override void Appear()
    {
        base.Appear();

        if (LoginMenu.isLoggedIn)
        {
            transform.Find("UserName").transform.Find("Text").GetComponent<TextMeshProUGUI>().text = LoginMenu.UserName;
        }
        else
        {
            transform.Find("UserName").transform.Find("Text").GetComponent<TextMeshProUGUI>().text = "Logged out";
        }
    }

    public new static void OkMenuButtonClick() { Menu.toggledMenu.OkMenuDisAppear(); }

    public new static void ConfirmMenuNoClick() { Menu.toggledMenu.ConfirmMenuDisAppear(); }

    /// <summary>
    /// Hides the confirm dialog first, then runs ConfirmAction.
    /// </summary>
    public static new void ConfirmMenuYesClick() 
    {
        Menu.toggledMenu.ConfirmMenuDisAppear();
        ConfirmAction.Invoke();
    }
}
