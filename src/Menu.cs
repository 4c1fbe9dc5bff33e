/*
 * Shared base for the game's menu screens: it shows and hides panels by moving them on or off
 * screen, blocks button input while dialogs are open, and sends JSON requests to the server. The
 * first menu to run Start finds the canvas's ok dialog, loading icon and confirm dialog, keeps
 * their on-screen positions in static fields and hides them, so all menus share these overlays.
 * SendData uses UnityWebRequest on WebGL and HttpClient elsewhere. Both paths show errors in the
 * ok dialog themselves, so callers learn of success only through the callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Networking;

public abstract class Menu : MonoBehaviour
{
    /// <summary>
    /// The value held in actMenu picks which screen shows itself on Start; MyMapsMenu appears only
    /// when it equals mMaps.
    /// </summary>
    public enum Menus { main = 0, level = 1, mMaps = 2, serverMaps = 3 };

    /// <summary>
    /// The menu whose allButtonsDisable ran last; it is set there and allButtonsEnable does not
    /// clear it.
    /// </summary>
    protected static Menu toggledMenu = null;

    /// <summary>
    /// Callback for the confirm dialog's question. It is static, so a new
    /// AskQuestionWithConfirmMenu from any menu replaces one still pending.
    /// </summary>
    protected static Action ConfirmAction;

    /// <summary>
    /// Global flag set while some menu's buttons are disabled; allButtonsEnable clears it only for
    /// menus that are not child menus.
    /// </summary>
    public static bool ButtonToggle = false;

    /// <summary>
    /// Holds every button tagged "Button" in the scene, wrapped in ButtonClass by Start, not just
    /// this menu's own buttons.
    /// </summary>
    protected ButtonClass[] buttons;

    public static GameObject okMenu;
    public static Vector3 okMenuPos;

    public static GameObject loadingIcon;
    private static Vector3 loadingIconPos;

    public static GameObject confirmMenu;
    public static Vector3 confirmMenuPos;

    /// <summary>
    /// Set by the first Start, so later menus skip the overlay lookup and the resolution change and
    /// reuse the stored positions.
    /// </summary>
    public static bool isInitedPositions = false;

    public static Menus actMenu = Menus.main;

    protected bool isChildMenu = false;

    /// <summary>
    /// Number of dialogs this menu has open on top of itself; each dialog Appear adds one, and each
    /// DisAppear subtracts one but never goes below zero.
    /// </summary>
    protected int toggleDepth { get; set; } = 0;

    /// <summary>
    /// On-screen position for every menu. DisAppear moves the menu to y = 1000 instead of
    /// deactivating it, so its scripts keep running while hidden.
    /// </summary>
    private Vector3 basicPos = new Vector3(0, 1, 90);


    /// <summary>
    /// Drives the shared timers every frame; the loading icon's spin depends on it.
    /// </summary>
    protected void Update()
    {
        TimerManager.active.MainCycle();
    }

    private protected void Start()
    {

        if (!isInitedPositions)
        {
            Screen.SetResolution(1920, 1080, true);
            // Overlays are looked up by child name under the object named "Canvas", so these names
            // must match the scene. Each position is read before the hide calls below move the
            // overlay away.
            okMenu = GameObject.Find("Canvas").transform.Find("OkMenu").gameObject;
            okMenuPos = okMenu.transform.position;

            loadingIcon = GameObject.Find("Canvas").transform.Find("LoadingIcon").gameObject;
            loadingIconPos = loadingIcon.transform.position;
            
            confirmMenu = GameObject.Find("Canvas").transform.Find("Confirm_menu").gameObject;
            confirmMenuPos = confirmMenu.transform.position;
            // Hiding goes through the normal DisAppear methods; with toggleDepth at zero they also
            // re-enable this menu's buttons.
            OkMenuDisAppear();
            LoadingIconDisappear();
            ConfirmMenuDisAppear();

            isInitedPositions = true;
        }


        GameObject[] allButtons = GameObject.FindGameObjectsWithTag("Button");
        buttons = new ButtonClass[allButtons.Length];

        for (int i = 0; i < allButtons.Length; i++)
        {
            // Every menu's Start finds every tagged button in the scene, so a button gets a
            // ButtonClass only from the first menu that starts and later menus reuse it.
            buttons[i] = allButtons[i].GetComponent<ButtonClass>();
            if (buttons[i] == null)
            {
                buttons[i] = allButtons[i].AddComponent<ButtonClass>();
            }
            // Initialize runs again on reused wrappers each time another menu starts.
            buttons[i].Initialize(allButtons[i].GetComponent<Button>());
        }
        
    }

    public virtual void Appear()
    {
        gameObject.transform.position = basicPos;
    }

    public virtual void DisAppear()
    {
        gameObject.transform.position = new Vector3(0, 1000, 0); // Poza ekranem
    }

    public virtual void allButtonsDisable()
    {
        toggledMenu = this;
        ButtonToggle = true;
        // Only direct children are visited, so inputs and buttons nested deeper inside panels keep
        // their state.
        foreach (Transform child in transform)
        {
            TMP_InputField input = child.GetComponent<TMP_InputField>();
            if (input != null)
            {
                input.interactable = false;
            }

            
            Button button = child.GetComponent<Button>();
            if (button != null)
            {
                button.interactable = false;
                if (button.CompareTag("Button"))
                {
                    // Only buttons tagged "Button" are reset, and the null-conditional skips any
                    // without a ButtonClass.
                    button.GetComponent<ButtonClass>()?.ResetButtonState();
                }
            }
        }
    }

    public virtual void allButtonsEnable()
    {
        if (!isChildMenu)
        {
            ButtonToggle = false;
        }

        foreach (Transform child in transform)
        {
            TMP_InputField input = child.GetComponent<TMP_InputField>();
            if (input != null)
            {
                input.interactable = true;
            }

            
            Button button = child.GetComponent<Button>();
            if (button != null)
            {
                button.interactable = true;
                if (button.CompareTag("Button"))
                {
                    button.GetComponent<ButtonClass>()?.SetClickable();
                }
            }
        }
    }

    /// <summary>
    /// Each of these three canned errors opens the ok dialog, which raises toggleDepth and keeps
    /// this menu's buttons disabled until the dialog closes.
    /// </summary>
    public void ProtocolError()
    {
        WriteTextWithOkMenu("Something went wrong while sending data. Please try again!",
            Color.red, 650, 650, 40);
    }

    public void ConnectionErrorWindow()
    {
        WriteTextWithOkMenu("Unable to connect to the server. Please check your internet connection or try again later!",
            Color.red, 650, 650, 40);
    }

    public void UnAuthorizedErrorWindow()
    {
        WriteTextWithOkMenu("You are not logged in. Please sign in to continue!",
            Color.red, 650, 650, 40);
    }
    
    /// <summary>
    /// Does not change toggleDepth. LoadingIconDisappear re-enables buttons unconditionally, which
    /// is why the request code hides the icon before it opens an error dialog.
    /// </summary>
    public void LoadingIconAppear()
    {
        loadingIcon.transform.position = loadingIconPos;
        allButtonsDisable();
        // The timer is registered as "LoadAnimation" so that LoadingIconDisappear can remove it by
        // that name.
        TimerManager.active.AddTimer(0.1f, () => LoadingIconAnimate(), true, "LoadAnimation");
    
    }

    public void LoadingIconDisappear()
    {
        loadingIcon.transform.position = new Vector3(0, 5000, 0);
        allButtonsEnable();
        // Any exception from RemoveTimer is ignored, so the icon is hidden and the buttons
        // re-enabled whatever the timer's state.
        try {TimerManager.active.RemoveTimer("LoadAnimation");}
        catch {}
    }

    void LoadingIconAnimate()
    {
        // Turns 45 degrees per tick, so eight ticks make a full turn.
        loadingIcon.transform.Rotate(0, 0, -45);
    }

    public void OkMenuAppear()
    {
        // The count lets dialogs stack. With the confirm dialog open (depth 1) and an ok dialog on
        // top (depth 2), closing the ok dialog leaves depth 1 and the buttons stay disabled.
        toggleDepth++;
        allButtonsDisable();
        okMenu.transform.position = okMenuPos;
        // Selecting OkButton lets the keyboard's submit key close the dialog at once.
        EventSystem.current.SetSelectedGameObject(okMenu.transform.Find("OkButton").gameObject);
    }

    public void OkMenuDisAppear()
    {
        if (toggleDepth > 0) {toggleDepth--;}
        if (toggleDepth <= 0) {allButtonsEnable();}
        okMenu.transform.position = new Vector3(0, 3000, 0);
    }
    
    public void ConfirmMenuAppear()
    {
        toggleDepth++;
        allButtonsDisable();
        confirmMenu.transform.position = confirmMenuPos;
    }

    public void ConfirmMenuDisAppear()
    {
        if (toggleDepth > 0) {toggleDepth--;}
        if (toggleDepth <= 0) {allButtonsEnable();}
        confirmMenu.transform.position = new Vector3(0, 3000, 0);
    }

    /// <summary>
    /// Sets the text, colour, dialog size and font size after opening the dialog; every call in
    /// this file passes 650 × 650 and 40, the same as the defaults.
    /// </summary>
    public void WriteTextWithOkMenu(string text, Color color, int width=650, int height=650, int fontsize=40)
    {
        OkMenuAppear();
        // The text lives at Scroll View/Viewport/Content/Text under the dialog, so long messages
        // scroll.
        okMenu.transform.Find("Scroll View").transform.Find("Viewport").transform.Find("Content")
            .transform.Find("Text").GetComponent<TextMeshProUGUI>().text = text;
        
        okMenu.transform.Find("Scroll View").transform.Find("Viewport").transform.Find("Content")
            .transform.Find("Text").GetComponent<TextMeshProUGUI>().color = color;
        okMenu.GetComponent<RectTransform>().sizeDelta = new Vector2(width, height);
        okMenu.transform.Find("Scroll View").transform.Find("Viewport").transform.Find("Content")
            .transform.Find("Text").GetComponent<TextMeshProUGUI>().fontSize = fontsize;
    }

    public void AskQuestionWithConfirmMenu(string text, Action confirmAction)
    {
        ConfirmMenuAppear();
        confirmMenu.transform.Find("Text").GetComponent<TextMeshProUGUI>().text = text;
        ConfirmAction = confirmAction;
    }

    /// <summary>
    /// As async void it cannot be awaited. Success is signalled only by the call to successMethod,
    /// and nothing is called back on failure.
    /// </summary>
    public async void SendData(System.Object data, string targetPlace, CrudMethods method, Action<string> successMethod, string baseErrorMessage)
    {
        if (Application.platform == RuntimePlatform.WebGLPlayer)
        {
            try
            {
                // SendDataWeb has already shown an error dialog before it throws, so the exception
                // is dropped here; an exception thrown by successMethod is caught the same way.
                string responseText = await SendDataWeb(data, targetPlace, method, baseErrorMessage);
                successMethod(responseText);
            }
            catch (Exception)
            {
            }
        }

        else
        {
            HttpResponseMessage response;
            try
            {
                // A throw from SendDataDesktop comes only after it has hidden the icon and shown a
                // window, so returning here is enough.
                response = await SendDataDesktop(LoginMenu.AuthClient, data, targetPlace, method);
            }
            catch
            {
                return;
            }

            // The body is read before the status check so the success callback receives it.
            string responseText = await response.Content.ReadAsStringAsync();
        
            LoadingIconDisappear();
            if (response.IsSuccessStatusCode)
            {
                successMethod(responseText);
            }
            else
            {
                // Non-success status codes arrive as a normal response rather than an exception,
                // so they are handled here.
                SendDataErrorMessage(response, baseErrorMessage);
            }
        }
         
    }

    /// <summary>
    /// Polls a UnityWebRequest until it finishes or 35 seconds pass. It returns the body on
    /// success; otherwise it shows an error dialog and throws.
    /// </summary>
    public async Task<string> SendDataWeb(System.Object data, string targetPlace, CrudMethods method, string baseErrorMessage)
    {
        LoadingIconAppear();
        

        string json = JsonConvert.SerializeObject(data);
        byte[] jsonToSend = Encoding.UTF8.GetBytes(json);

      
        // The endpoint is ApiClient.baseUrl + "/" + targetPlace, and the verb is the enum name in
        // upper case, e.g. CrudMethods.Put becomes "PUT".
        using (UnityWebRequest www = new UnityWebRequest(ApiClient.baseUrl + "/" + targetPlace, method.ToString().ToUpper()))
        {
            www.uploadHandler = new UploadHandlerRaw(jsonToSend);
            www.downloadHandler = new DownloadHandlerBuffer();
            www.SetRequestHeader("Content-Type", "application/json");
            // The bearer header is added only when logged in; otherwise the request goes out
            // without Authorization.
            if (LoginMenu.isLoggedIn) { www.SetRequestHeader("Authorization", "Bearer " + LoginMenu.Token.Token); }

            var operation = www.SendWebRequest();
            // Time.time is scaled game time, so the 35-second limit stretches if the time scale is
            // lowered.
            var startTime = Time.time;

            while (!operation.isDone)
            {
                if (Time.time - startTime > 35f) 
                {
                    www.Abort(); 
                    LoadingIconDisappear();
                    WriteTextWithOkMenu("The server took too long to respond.",
                        Color.red, 650, 650, 40);
                    throw new TimeoutException("The server took too long to respond.");
                }
                // Yielding hands control back between checks so the frame, and with it the request
                // and Time.time, can advance.
                await Task.Yield();
            }

            // The icon is hidden before any error dialog opens; LoadingIconDisappear re-enables
            // buttons and would otherwise undo the dialog's disabling.
            LoadingIconDisappear();

            if (www.result != UnityWebRequest.Result.Success)
            {
                if (www.result == UnityWebRequest.Result.ConnectionError)
                {
                    ConnectionErrorWindow();
                }

                else if (www.result == UnityWebRequest.Result.ProtocolError && www.responseCode == 401)
                {
                    UnAuthorizedErrorWindow();
                }

                else
                {
                    string responseText = www.downloadHandler.text;
                    try 
                    {
                        // The body may be a JSON list of identity errors, and only the first three
                        // descriptions are shown: five errors give the base message, a colon and
                        // three "- " lines. A body that does not parse is shown raw.
                        var identityErrors = JsonConvert.DeserializeObject<List<RegisterMenu.IdentityError>>(responseText);
                        if (identityErrors != null && identityErrors.Count > 0)
                        {
                            var messages = identityErrors.Take(3).Select(e => $"- {e.Description}");
                            string fullMessage = baseErrorMessage + ":\n" + string.Join("\n", messages);
                            WriteTextWithOkMenu(fullMessage.Trim(),
                                Color.red, 650, 650, 40);
                        }
                        else
                        {
                            WriteTextWithOkMenu(responseText,
                                Color.red, 650, 650, 40);
                        }
                    }
                    catch
                    {
                        WriteTextWithOkMenu(responseText,
                            Color.red, 650, 650, 40);
                    }
                }

                // Thrown after the dialog so that SendData skips the success callback.
                throw new Exception(www.error);
            }

            return www.downloadHandler.text;
        }
    }

    /// <summary>
    /// Races the request against a 35-second delay. On timeout it cancels and throws; on a
    /// transport failure it shows the connection window and throws. Otherwise it returns the
    /// response, whatever its status code.
    /// </summary>
    public async Task<System.Net.Http.HttpResponseMessage> SendDataDesktop(HttpClient client, System.Object data, string targetPlace, CrudMethods method)
    {
        LoadingIconAppear();

        var json = JsonConvert.SerializeObject(data);
        var content = new StringContent(json, Encoding.UTF8, "application/json");
        var timeout = TimeSpan.FromSeconds(35);
        var cts = new CancellationTokenSource();

        // Any method other than Put, including ones not listed, is sent as POST.
        var requestTask = method switch
        {
            CrudMethods.Post => client.PostAsync(targetPlace, content, cts.Token),
            CrudMethods.Put => client.PutAsync(targetPlace, content, cts.Token),
            _ => client.PostAsync(targetPlace, content, cts.Token)
        };

        var delayTask = Task.Delay(timeout);
        var completedTask = await Task.WhenAny(requestTask, delayTask);

        if (completedTask == delayTask)
        {
            LoadingIconDisappear();
            WriteTextWithOkMenu("The server took too long to respond.",
                Color.red, 650, 650, 40);
            // Cancelling the token stops the request that lost the race.
            cts.Cancel();
            throw new Exception("The server took too long to respond.");
        }

        HttpResponseMessage response;
        try
        {
            // Awaiting the finished task rethrows its exception if the request failed, which sends
            // control to the catch below.
            response = await requestTask;
        }
        catch
        {
            LoadingIconDisappear();
            ConnectionErrorWindow();
            throw new Exception();
        }

        LoadingIconDisappear();

        return response;
    }

    /// <summary>
    /// Always ends with the ok menu showing. On a 401 whose body is not an identity-error list, only
    /// the unauthorized window is shown.
    /// </summary>
    public async void SendDataErrorMessage(HttpResponseMessage response, string baseMessage)
    {
        string responseText = await response.Content.ReadAsStringAsync();

        try
        {
            // If the body parses to null, Take throws and the catch takes over; a body that is not
            // a list lands there too. Unlike SendDataWeb, the 401 check happens only in that
            // fallback.
            var identityErrors = JsonConvert.DeserializeObject<List<RegisterMenu.IdentityError>>(responseText);

            var messages = identityErrors.Take(3).Select(e => $"- {e.Description}");
            string fullMessage = baseMessage + ":\n" + string.Join("\n", messages);
            WriteTextWithOkMenu(fullMessage.Trim(),
                Color.red, 650, 650, 40);
        }
        catch
        {
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                UnAuthorizedErrorWindow();
            }
            else
            {
                // The fallback shows the base message, a colon and the raw body.
                WriteTextWithOkMenu(baseMessage + ": " + responseText,
                    Color.red, 650, 650, 40);
            }
        }

        
    }
}
