/*
 * Shows the details panel for a level stored on the server and routes its actions. Init records
 * where each optional control sits. Appear later either restores those spots or moves a control to
 * y=3000, off screen, depending on whether the user is an admin or the level's owner, so Init must
 * run before Appear. Play and Build fetch the level text (a UnityWebRequest coroutine on WebGL,
 * HttpClient elsewhere), then load the Game scene and hand the level to CarManager. Rename, delete
 * and ban go through confirmation menus, and rename and delete are delegated to the selected
 * ServerLevelButton.
 */
using System.Threading.Tasks;
using UnityEngine;
using TMPro;
using System.Globalization;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using System.Net.Http;
using UnityEngine.Networking;
using System.Collections;

public class ServerSelectedLevelMenu : SelectedLevelMenu
{
    /// <summary>
    /// Sprites that RatingShow chooses from for each star, according to the rating band.
    /// </summary>
    [SerializeField] public Sprite filledStar;
    [SerializeField] public Sprite emptyStar;
    [SerializeField] public Sprite halfStar;

    /// <summary>
    /// The level button last passed to Appear. Every action reads its level from here, so Appear
    /// must have run before any click handler fires.
    /// </summary>
    private ServerLevelButton ServerSelectedButton;
    private GameObject BuildButton;
    private GameObject RenameButton;
    private GameObject DeleteButton;
    private GameObject BanButton;
    private GameObject Ratings;
    /// <summary>
    /// Layout positions captured in Init and used to bring hidden controls back on screen.
    /// </summary>
    private Vector3 BuildButtonPos;
    private Vector3 RenameButtonPos;
    private Vector3 DeleteButtonPos;
    private Vector3 BanButtonPos;
    private Vector3 RatingsPos;
    public override void Init()
    {
        BuildButton = transform.Find("Build").gameObject;
        RenameButton = transform.Find("Rename").gameObject;
        DeleteButton = transform.Find("Delete").gameObject;
        BanButton = transform.Find("Ban").gameObject;
        Ratings = transform.Find("Ratings").gameObject;
        BuildButtonPos = BuildButton.transform.position;
        RenameButtonPos = RenameButton.transform.position;
        DeleteButtonPos = DeleteButton.transform.position;
        BanButtonPos = BanButton.transform.position;
        RatingsPos = Ratings.transform.position;
        // Ratings starts off screen; Appear brings it back only for levels with a nonzero rating.
        Ratings.transform.position = new Vector3(0, 3000, 0);
        base.Init();
    }

    public void Appear(ServerLevelButton selectedButton)
    {
        ServerSelectedButton = selectedButton;
        transform.position = originalPos;
        transform.SetAsLastSibling();
        // The header reads the owner, then the level name, in the form "owner -- name".
        transform.Find("Name").GetComponent<TextMeshProUGUI>().text = ServerSelectedButton.level.OwnerName + " -- " + ServerSelectedButton.level.Name;

        // Closes any submenus left open from a previous selection.
        ConfirmDeleteMenuDisAppear();
        RenameMenuDisAppear();

        // Owners and admins get Build, Rename and Delete; for everyone else these are moved off
        // screen.
        if (LoginMenu.IsAdmin ||  selectedButton.level.OwnerName == LoginMenu.UserName)
        {
            BuildButton.transform.position = BuildButtonPos;
            RenameButton.transform.position = RenameButtonPos;
            DeleteButton.transform.position = DeleteButtonPos;
        }
        else
        {
            BuildButton.transform.position = new Vector3(0, 3000, 0);
            RenameButton.transform.position = new Vector3(0, 3000, 0);
            DeleteButton.transform.position = new Vector3(0, 3000, 0);
        }
        // Ban is shown to admins only, on every level including their own.
        if (LoginMenu.IsAdmin)
        {
            BanButton.transform.position = BanButtonPos;
        }
        else
        {
            BanButton.transform.position = new Vector3(0, 3000, 0);
        }

        // A rate of exactly 0 hides the rating block and skips RatingShow, so the star images keep
        // whatever they last showed.
        if (selectedButton.level.RatingRate == 0)
        {
            Ratings.transform.position = new Vector3(0, 3000, 0);
            return;
        }

        RatingShow();
    }

    /// <summary>
    /// Writes the rate with one decimal and the count in parentheses, then sets Star2 to Star5;
    /// Star1 is never changed here. Star n is empty below n-0.8, half from n-0.8 through n-0.2, and
    /// filled above n-0.2. For a rate of 3.5: Star2 is filled (&gt;1.8), Star3 filled (&gt;2.8),
    /// Star4 half (3.2 to 3.8) and Star5 empty (&lt;4.2).
    /// </summary>
    private void RatingShow()
    {
        Ratings.transform.position = RatingsPos;
        // Invariant culture keeps the decimal separator a dot on every device locale, so 3.5 never
        // shows as 3,5.
        Ratings.transform.Find("Rate").GetComponent<TextMeshProUGUI>().text = ServerSelectedButton.level.RatingRate.ToString("F1", CultureInfo.InvariantCulture) ;
        Ratings.transform.Find("Count").GetComponent<TextMeshProUGUI>().text = string.Format("({0})", ServerSelectedButton.level.RatingCount);
        // Between them, this test and the following if/else-if give Star2 exactly one sprite for
        // any non-NaN rate; the same pattern repeats for each later star.
        if (ServerSelectedButton.level.RatingRate < 1.2)
        {
            Ratings.transform.Find("Star2").GetComponent<Image>().sprite = emptyStar;
        }

        if (ServerSelectedButton.level.RatingRate >= 1.2 && ServerSelectedButton.level.RatingRate <= 1.8)
        {
            Ratings.transform.Find("Star2").GetComponent<Image>().sprite = halfStar;
        }
        else if (ServerSelectedButton.level.RatingRate > 1.8)
        {
            Ratings.transform.Find("Star2").GetComponent<Image>().sprite = filledStar;
        }

        if (ServerSelectedButton.level.RatingRate < 2.2)
        {
            Ratings.transform.Find("Star3").GetComponent<Image>().sprite = emptyStar;
        }

        if (ServerSelectedButton.level.RatingRate >= 2.2 && ServerSelectedButton.level.RatingRate <= 2.8)
        {
            Ratings.transform.Find("Star3").GetComponent<Image>().sprite = halfStar;
        }
        else if (ServerSelectedButton.level.RatingRate > 2.8)
        {
            Ratings.transform.Find("Star3").GetComponent<Image>().sprite = filledStar;
        }

        if (ServerSelectedButton.level.RatingRate < 3.2)
        {
            Ratings.transform.Find("Star4").GetComponent<Image>().sprite = emptyStar;
        }

        if (ServerSelectedButton.level.RatingRate >= 3.2 && ServerSelectedButton.level.RatingRate <= 3.8)
        {
            Ratings.transform.Find("Star4").GetComponent<Image>().sprite = halfStar;
        }
        else if (ServerSelectedButton.level.RatingRate > 3.8)
        {
            Ratings.transform.Find("Star4").GetComponent<Image>().sprite = filledStar;
        }

        if (ServerSelectedButton.level.RatingRate < 4.2)
        {
            Ratings.transform.Find("Star5").GetComponent<Image>().sprite = emptyStar;
        }

        if (ServerSelectedButton.level.RatingRate >= 4.2 && ServerSelectedButton.level.RatingRate <= 4.8)
        {
            Ratings.transform.Find("Star5").GetComponent<Image>().sprite = halfStar;
        }
        else if (ServerSelectedButton.level.RatingRate > 4.8)
        {
            Ratings.transform.Find("Star5").GetComponent<Image>().sprite = filledStar;
        }
    }

    /// <summary>
    /// Names the selected level in the prompt, then disables the panel's buttons while the prompt
    /// is open.
    /// </summary>
    public override void ConfirmDeleteMenuAppear()
    {
        confirmDeleteMenu.transform.position = confirmDeleteMenuPos;
        confirmDeleteMenu.transform.Find("Text").GetComponent<TextMeshProUGUI>().text = "Do you want to delete " + ServerSelectedButton.level.Name + "?";
        ButtonsDisable();
    }


    /// <summary>
    /// WebGL uses the coroutine path; other platforms await askContent. The empty catch swallows
    /// the exception askContent throws after it has shown its error menu, so a failed download
    /// leaves the panel as it is.
    /// </summary>
    public override async void PLay_Click()
    {
        try
        {
            if (Application.platform == RuntimePlatform.WebGLPlayer)
            {
                StartCoroutine(askContentWeb(info => {
                    if (info != null)
                    {
                        playWithData(info);
                    }
                }));
            }
            else
            {
                var content = await askContent();
                playWithData(content);
            }
        }
        catch
        { }
    }

    /// <summary>
    /// Turns off Menu.ButtonToggle, shows the loading icon and starts loading the Game scene, then
    /// passes the level and its text to CarManager with false. buildWithData does the same but
    /// passes true.
    /// </summary>
    public void playWithData(string content)
    {
        Menu.ButtonToggle = false;
        LoadingIconAppear();
        SceneManager.LoadSceneAsync("Game");
        CarManager.SetServerLevel(ServerSelectedButton.level, content, false);
    }

    /// <summary>
    /// Downloads the level text with the shared authenticated HttpClient. On a non-success status
    /// it shows the status code in an error menu and throws, and its callers catch that exception.
    /// </summary>
    private async Task<string> askContent()
    {
        HttpResponseMessage response = await LoginMenu.AuthClient.GetAsync("level/" + ServerSelectedButton.level.Id);
        string content;
        if (response.IsSuccessStatusCode)
        {
            content = await response.Content.ReadAsStringAsync();
        }
        else
        {
            WriteTextWithOkMenu(string.Format("Downloading level failed: {0}", response.StatusCode), 
                Color.red, 650, 650, 40);
            throw new System.Exception();
        }
        // The body arrives quoted, with escaped line breaks. For example, "a\nb" (a literal
        // backslash and n) becomes a, newline, b after unescaping and dropping the first and last
        // characters. Only \n and \t are unescaped. A body shorter than two characters makes
        // Substring throw.
        content = content.Replace("\\n", "\n").Replace("\\t", "\t");
        content = content.Substring(1, content.Length - 2);

        return content;
    }

    /// <summary>
    /// WebGL counterpart of askContent. It adds the bearer token only when logged in and passes the
    /// processed text to callback on success. On failure it shows the server's response text, then
    /// throws out of the coroutine.
    /// </summary>
    public IEnumerator askContentWeb(System.Action<string> callback)
    {
        using (UnityWebRequest www = UnityWebRequest.Get(ApiClient.baseUrl + "/level/" + ServerSelectedButton.level.Id))
        {
            if (LoginMenu.isLoggedIn) { www.SetRequestHeader("Authorization", "Bearer " + LoginMenu.Token.Token); }
            yield return www.SendWebRequest();
            if (www.result == UnityWebRequest.Result.Success)
            {
                // Unescaped and stripped of the surrounding quotes, as the HttpClient path does.
                string content = www.downloadHandler.text;
                content = content.Replace("\\n", "\n").Replace("\\t", "\t");
                content = content.Substring(1, content.Length - 2);

                callback.Invoke(content);
            }
            else
            {
                WriteTextWithOkMenu("Downloading level failed: " + www.downloadHandler.text, Color.red, 650, 650, 40);
                throw new System.Exception();
            }
        }
    }

    /// <summary>
    /// Opens the rename menu at the delete prompt's saved position, prefilled with the current name
    /// (empty if the name is null). It then disables the panel's buttons and focuses the input so
    /// typing starts at once.
    /// </summary>
    public override void RenameMenuAppear()
    {
        renameMenu.transform.position = confirmDeleteMenuPos;
        textInput.GetComponent<TMP_InputField>().text = ServerSelectedButton.level.Name ?? "";
        ButtonsDisable();
        UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(textInput.gameObject);
    }

    /// <summary>
    /// Closes the menu first, then awaits the button's Rename with the typed text.
    /// </summary>
    public async override void FinalRename()
    {
        RenameMenuDisAppear();
        string name = textInput.GetComponent<TMP_InputField>().text;
        await ServerSelectedButton.Rename(name);

    }
    /// <summary>
    /// Uses the same platform split as play: a coroutine on WebGL and an awaited task elsewhere.
    /// </summary>
    public async override void FinalDelete()
    {
        ConfirmDeleteMenuDisAppear();
        if (Application.platform == RuntimePlatform.WebGLPlayer)
        {
            StartCoroutine(ServerSelectedButton.FinalDeleteWeb());
        }
        else
        {
            await ServerSelectedButton.FinalDelete();
        }
    }
    /// <summary>
    /// Sets the header to the bare name, without the owner prefix that Appear adds.
    /// </summary>
    public void RenameTextChange(string newName)
    {
        transform.Find("Name").GetComponent<TextMeshProUGUI>().text = newName;
    }


    /// <summary>
    /// Shows the warning before anything is fetched; only the confirm callback downloads the level.
    /// </summary>
    public override void Build_Click()
    {
        AskQuestionWithConfirmMenu("Are you sure you want to rebuild the level? All existing ratings will be lost.",
            () => BuildConfirmClick());
    }

    /// <summary>
    /// Uses the same fetch and error handling as PLay_Click, ending in buildWithData.
    /// </summary>
    public async void BuildConfirmClick()
    {
        try
        {
            if (Application.platform == RuntimePlatform.WebGLPlayer)
            {
                StartCoroutine(askContentWeb(info => {
                    if (info != null)
                    {
                        buildWithData(info);
                    }
                }));
            }
            else
            {
                var content = await askContent();
                buildWithData(content);
            }
        }
        catch
        { }
    }

    private void buildWithData(string content)
    {
        Menu.ButtonToggle = false;
        LoadingIconAppear();
        SceneManager.LoadSceneAsync("Game");
        CarManager.SetServerLevel(ServerSelectedButton.level, content, true);
    }
    public void Ban_click()
    {
        AskQuestionWithConfirmMenu("Do you want to ban " + ServerSelectedButton.level.OwnerName + "?", () => BanConfirm());
    }

    /// <summary>
    /// Posts the owner's name to auth/ban. The success callback shows a green notice, and "Banning
    /// failed" is the failure text handed to SendData.
    /// </summary>
    private async void BanConfirm()
    {
        SendData(ServerSelectedButton.level.OwnerName, "auth/ban", CrudMethods.Post, json =>
        {
            WriteTextWithOkMenu("You have successfully banned the player.", Color.green, 650, 650, 40);
        }, "Banning failed");
    }    
}
