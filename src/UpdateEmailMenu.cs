/*
 * Drives the change-email form. Appear clears the confirmation and password fields, then fetches
 * the account profile (a UnityWebRequest coroutine on WebGL, the authenticated HttpClient
 * elsewhere), and FinishUserInfo fills in the current email and user name. UpdateButton validates
 * the input locally and asks for confirmation. changeConfirm then posts the new email and
 * password, and on success opens the code menu, where EmailVerifyClick posts the code together
 * with the email field's current text. Tab cycles focus through the form's four controls.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using System.Net.Http;
using Newtonsoft.Json;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using System.Threading.Tasks;
using UnityEngine.Networking;
using System.Collections;

public class UpdateEmailMenu : AuthMenu
{
    private ProfileMenu profileMenu;

    [SerializeField] private MainMenu mainMenu;

    private UserInfo userInfo { get; set; }
    /// <summary>
    /// Tab moves focus from emailInput to emailConfirmInput, then to password, then to
    /// ChangeButton, and back to emailInput. With focus anywhere else, Tab does nothing here.
    /// </summary>
    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Tab))
        {
            if (transform.Find("emailInput").gameObject == 
                EventSystem.current.currentSelectedGameObject)
            { EventSystem.current.SetSelectedGameObject(transform.Find("emailConfirmInput").gameObject); }
            else if (transform.Find("emailConfirmInput").gameObject ==
                EventSystem.current.currentSelectedGameObject)
            { EventSystem.current.SetSelectedGameObject(transform.Find("password").gameObject); }
            else if (transform.Find("password").gameObject ==
                EventSystem.current.currentSelectedGameObject)
            { EventSystem.current.SetSelectedGameObject(transform.Find("ChangeButton").gameObject); }
            else if (transform.Find("ChangeButton").gameObject ==
                EventSystem.current.currentSelectedGameObject)
            { EventSystem.current.SetSelectedGameObject(transform.Find("emailInput").gameObject); }
        }
    }
    /// <summary>
    /// Hides the base Start with new, so it calls base.Start itself. It wires its own listeners
    /// first and calls DisAppear last.
    /// </summary>
    new private protected void Start()
    {
        // The null-conditionals leave profileMenu null when there is no parent or no sibling named
        // ProfileMenu.
        profileMenu = transform?.parent?.Find("ProfileMenu")?.gameObject.GetComponent<ProfileMenu>();

        TMP_InputField emailInput = transform.Find("emailInput").GetComponent<TMP_InputField>();
        // Both email fields share the same per-character filter, ValidateInputEmail.
        emailInput.onValidateInput += ValidateInputEmail;
        TMP_InputField emailConfirmInput = transform.Find("emailConfirmInput").GetComponent<TMP_InputField>();
        emailConfirmInput.onValidateInput += ValidateInputEmail;
        transform.Find("ShowPasswordToggle").gameObject.GetComponent<Toggle>().onValueChanged.AddListener(changePasswordVisibility);
        emailConfirmMenu = transform.Find("EmailConfirmMenu").gameObject;
        // The code menu's position is read before EmailConfirmMenuDisAppear runs, so it holds the
        // laid-out spot.
        emailConfirmMenuPos = emailConfirmMenu.transform.position;
        EmailConfirmMenuDisAppear();
        base.Start();
        DisAppear();
    }
    public override async void Appear()
    {
        // emailInput is not cleared here; FinishUserInfo overwrites it once the profile arrives.
        transform.Find("emailConfirmInput").GetComponent<TMP_InputField>().text = "";
        transform.Find("password").GetComponent<TMP_InputField>().text = "";
        // If the toggle was on, setting isOn to false fires the listener added in Start, which
        // masks the password again.
        transform.Find("ShowPasswordToggle").gameObject.GetComponent<Toggle>().isOn = false;
        base.Appear();
        if(Application.platform == RuntimePlatform.WebGLPlayer)
        {
            // On failure the callback receives null, so FinishUserInfo is skipped and the email
            // field keeps its earlier text.
            StartCoroutine(GetUserInfoWeb(info => {
                if (info != null)
                {
                    userInfo = info;
                    FinishUserInfo();
                }
            }));
        }
        else
        {
            // Off WebGL the profile request is awaited, so the main thread keeps running; a failed
            // request throws out of Appear and the email field stays empty.
            userInfo = await GetUserInfo();

            FinishUserInfo();
        }
    }

    private void FinishUserInfo()
    {
        // Requires userInfo to be set; both callers assign it before calling.
        transform.Find("emailInput").GetComponent<TMP_InputField>().text = userInfo.Email;
        if (LoginMenu.isLoggedIn)
        {
            transform.Find("UserName").transform.Find("Text").GetComponent<TextMeshProUGUI>().text = LoginMenu.UserName;
        }
        else
        {
            transform.Find("UserName").transform.Find("Text").GetComponent<TextMeshProUGUI>().text
               = "Logged out";
        }    
    }
    /// <summary>
    /// Acts only if Return or keypad Enter went down this frame; calls on any other frame do
    /// nothing.
    /// </summary>
    public void UpdateEnter()
    {
        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
        {
            UpdateButton();
        }
    }

    /// <summary>
    /// Reads the profile from the auth path and deserializes it with Json.NET; any non-success
    /// status throws.
    /// </summary>
    private async Task<UserInfo> GetUserInfo()
    {
        HttpResponseMessage response = await LoginMenu.AuthClient.GetAsync("auth");
        if (response.IsSuccessStatusCode)
        {
            var content = await response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<UserInfo>(content);
        }
        else
        { throw new System.Exception("I have a bad feeling about this.."); }
    }

    /// <summary>
    /// Coroutine version of GetUserInfo. It reports failure by passing null to callback rather than
    /// throwing.
    /// </summary>
    public IEnumerator GetUserInfoWeb(System.Action<UserInfo> callback)
    {
        using (UnityWebRequest www = UnityWebRequest.Get(ApiClient.baseUrl + "/auth"))
        {
            www.SetRequestHeader("Authorization", "Bearer " + LoginMenu.Token.Token);
            yield return www.SendWebRequest();
            if (www.result == UnityWebRequest.Result.Success)
            {
                var content = www.downloadHandler.text;
                callback.Invoke(JsonConvert.DeserializeObject<UserInfo>(content));
            }
            else
            {
                callback.Invoke(null);
            }
        }
    }

    /// <summary>
    /// The checks run in order and stop at the first failure: empty email, then IsValidEmail, then
    /// a mismatch with the confirmation. Two entries that differ only in letter case count as a
    /// mismatch, because != compares ordinally. The password is not checked here. The confirm
    /// lambda captures the strings read now, so edits made while the question is open are not sent.
    /// </summary>
    public async void UpdateButton()
    {
        string update_email = transform.Find("emailInput").GetComponent<TMP_InputField>().text;
        string confirmEmail = transform.Find("emailConfirmInput").GetComponent<TMP_InputField>().text;
        string update_password = transform.Find("password").GetComponent<TMP_InputField>().text;

        if (update_email == "")
        {
            WriteTextWithOkMenu("Email cannot be empty.", Color.red, 650, 650, 40);
        }
        else if (!IsValidEmail(update_email))
        {
            WriteTextWithOkMenu("Please enter your email address!", Color.red, 650, 650, 40);
        }
        else if (update_email != confirmEmail)
        {
            WriteTextWithOkMenu("Emails do not match. Please try again!", Color.red, 650, 650, 40);
        }
        else
        {
            AskQuestionWithConfirmMenu("Do you want to change your email to " + update_email + "?", () => changeConfirm(update_email, update_password));
    
        }
    }

    /// <summary>
    /// Switches masking on the password field, then forces a label refresh so the change shows
    /// immediately.
    /// </summary>
    private void changePasswordVisibility(bool isOn)
    {
        if (isOn)
        {
            transform.Find("password").GetComponent<TMP_InputField>().contentType =
            TMP_InputField.ContentType.Standard;
        }
        else
        {
            transform.Find("password").GetComponent<TMP_InputField>().contentType =
                TMP_InputField.ContentType.Password;
        }
        transform.Find("password").GetComponent<TMP_InputField>().ForceLabelUpdate();
    }

    /// <summary>
    /// Sends the new email, the password and the logged-in user's name in a RegisterViewModel to
    /// auth/updateemail. Only success opens the code menu.
    /// </summary>
    public async void changeConfirm(string update_email, string update_password)
    {
        RegisterViewModel model = new RegisterViewModel();
        model.Password = update_password;
        model.Email = update_email;
        model.UserName = LoginMenu.UserName;
        SendData(model, "auth/updateemail", CrudMethods.Post, json =>
        {
            EmailConfirmMenuAppear();
        }, "Change email failed");

    }
    public void EmailVerifyEnter()
    {
        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
        {
            EmailVerifyClick();
        }
    }
    /// <summary>
    /// Pairs the typed code with whatever emailInput holds now, so the field must still contain the
    /// address sent by changeConfirm. The loading icon appears before the request; on success the
    /// code menu closes and a green notice appears.
    /// </summary>
    public async void EmailVerifyClick()
    {
        string code = emailConfirmMenu.transform.Find("CodeInput").GetComponent<TMP_InputField>().text;
        string email = transform.Find("emailInput").GetComponent<TMP_InputField>().text;
        LoadingIconAppear();
        VerificationViewModel model = new VerificationViewModel
        {
            Email = email,
            Code = code
        };
        SendData(model, "auth/confirmchangeemail", CrudMethods.Post, json =>
        {
            EmailConfirmMenuDisAppear();
            WriteTextWithOkMenu("You have successfully changed your email.", Color.green, 650, 650, 40);
        }, "Verification failed");
    }
}
