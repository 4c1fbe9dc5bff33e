/*
 * Drives the login screen and its two-step forgotten-password flow, and keeps the signed-in state
 * in static members that other menus read. Start looks up the child panels and fields, wires input
 * filtering and the show-password toggles, and hides both reset panels. It then runs the base
 * Start, configures the shared HttpClient and hides the menu. Login and reset-confirm requests go
 * through SendData with a success callback that passes the returned JSON to Login. Login stores
 * the token, sets the Bearer header on AuthClient and records the user name and admin flag. Logout
 * clears all of these. Panels are hidden by moving them to y 3000 and shown by restoring their
 * saved start position.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using Newtonsoft.Json;
using UnityEngine.Events;

public class LoginMenu : AuthMenu
{
    // Static fields
    public static HttpClient AuthClient = new HttpClient();

    // Lifecycle methods
    // Called on the first frame
    private protected void Start()
    {   
        // Every step is null-conditional, so a missing parent or sibling leaves profileMenu null
        // instead of throwing.
        profileMenu = transform?.parent?.Find("ProfileMenu")?.gameObject.GetComponent<ProfileMenu>();

        ForgotPasswordMenu1 = transform.Find("ForgotPasswordMenu1").gameObject;
        // Each panel's start position is saved before the panels are moved off-screen further
        // down, because the Appear methods restore them from these fields.
        ForgotPasswordMenu1Pos = ForgotPasswordMenu1.transform.position;
        ForgotPasswordMenu2 = transform.Find("ForgotPasswordMenu2").gameObject;
        ForgotPasswordMenu2Pos = ForgotPasswordMenu2.transform.position;

        TMP_InputField userNameInput = transform.Find("userNameInput").GetComponent<TMP_InputField>();
        // The user name field and the reset email field both filter typed characters through the
        // same ValidateInputEmail callback.
        userNameInput.onValidateInput += ValidateInputEmail;
        TMP_InputField emailInput = ForgotPasswordMenu1.transform.Find("EmailInput").GetComponent<TMP_InputField>();
        emailInput.onValidateInput += ValidateInputEmail;

        Toggle toggle = transform.Find("ShowPasswordToggle").gameObject.GetComponent<Toggle>();
        toggle.onValueChanged.AddListener(changePasswordVisibility);

        Toggle toggle2 = ForgotPasswordMenu2.transform.Find("ShowPasswordToggle").gameObject.GetComponent<Toggle>();
        toggle2.onValueChanged.AddListener(changePasswordVisibility2);

        // Each DisAppear call decrements toggleDepth only when it is above zero, so hiding both
        // panels at start cannot make it negative. Each call also runs allButtonsEnable.
        ForgotPasswordMenu1DisAppear();
        ForgotPasswordMenu2DisAppear();

        // Invoke the base
        base.Start();

        // The shared client is configured here, after the base Start, so nothing should send
        // through AuthClient before this menu has started. It is static and refuses changes once it
        // has sent a request, so only the first start of the menu configures it.
        if (AuthClient.BaseAddress == null)
        {
            AuthClient.Timeout = TimeSpan.FromSeconds(45);
            AuthClient.BaseAddress = new Uri(ApiClient.baseUrl);
            AuthClient.DefaultRequestHeaders.Accept.Clear();
            AuthClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }

        // The menu starts hidden and is shown later through Appear.
        DisAppear();
    }

    /// <summary>
    /// Resets both show-password toggles and clears the name and password fields before the base
    /// Appear, so a reopened menu never shows earlier entries. Turning a toggle off fires its
    /// onValueChanged, which masks the fields again.
    /// </summary>
    public override void Appear()
    {
        transform.Find("ShowPasswordToggle").gameObject.GetComponent<Toggle>().isOn = false;
        ForgotPasswordMenu2.transform.Find("ShowPasswordToggle").gameObject.GetComponent<Toggle>().isOn = false;
        transform.Find("userNameInput").GetComponent<TMP_InputField>().text = "";
        transform.Find("password").GetComponent<TMP_InputField>().text = "";
        base.Appear();
    }

    public void LoginEnter()
    {
        // Only a Return or keypad Enter press in the current frame triggers a login; a call on any
        // other frame does nothing.
        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
        {
            LoginButton();
        }
    }

    // Buttons           
    public async void LoginButton()
    {
        // The credentials are read from the fields at click time.
        String userName = transform.Find("userNameInput").GetComponent<TMP_InputField>().text;
        String password = transform.Find("password").GetComponent<TMP_InputField>().text;

        var login = new LoginViewModel
        {
            UserName = userName,
            Password = password
        };

        // Posts to the auth endpoint. The response JSON goes to LoginButtonSuccess, and "Login
        // failed" is passed as the failure message.
        SendData(login, "auth", CrudMethods.Post, LoginButtonSuccess, "Login failed");
    }

    /// <summary>
    /// Login runs first so the main menu already sees the logged-in state. The main menu is shown
    /// and confirms the login, and then this menu hides.
    /// </summary>
    private void LoginButtonSuccess(string json) {
        Login(json);
        mainMenu.Appear();
        mainMenu.WriteTextWithOkMenu("You have successfully logged in.", Color.green, 650, 650, 40);
        DisAppear();
    }

    // Login from json
    public static void Login(string json)
    {
        // Deserialize the response
        var response = JsonConvert.DeserializeObject<TokenModel>(json);

        // isLoggedIn compares the expiration against DateTime.UtcNow, so the value as
        // deserialized has to be usable as UTC.

        // Store values
        Token = response;

        // Set the authorization header
        AuthClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", response.Token);

        // The stored user name and admin flag come from the server's token response, not from what
        // was typed.
        UserName = response.UserName;
        IsAdmin = response.Admin;
    }

    // Other
    public static TokenModel Token { get; private set; }
    /// <summary>
    /// Returns false when no token is stored or its expiration is earlier than now. An expiration
    /// exactly equal to DateTime.UtcNow still counts as logged in. For example, an expiration of
    /// 12:00:00 UTC checked at 12:00:01 gives false.
    /// </summary>
    public static bool isLoggedIn {
        get {
            if ((Token == null) || (Token.Expiration < DateTime.UtcNow))
            {
                return false;
            }
            else
            {
                return true;
            }
        }
    }

    public static string UserName { get; private set; }
    public static bool IsAdmin { get; private set; }

    /// <summary>
    /// Clears every piece of login state and removes the Authorization header, so later AuthClient
    /// requests carry no token and isLoggedIn returns false.
    /// </summary>
    public static void Logout()
    {
        Token = null;
        UserName = null;
        IsAdmin = false;
        AuthClient.DefaultRequestHeaders.Authorization = null;
    }

    /// <summary>
    /// Assigned in the Unity inspector. It is shown after a successful login or password reset.
    /// </summary>
    [SerializeField]
    private MainMenu mainMenu;       // Reference to the main menu

    // Update is called once per frame
    void Update()
    {
        // Tab moves focus in a fixed cycle. On the login screen it goes user name, password, Login
        // and back. In the second reset panel it goes code, password, confirm, Finish and back.
        // The branches are checked in order, and when none matches, such as with the first panel's
        // email field selected, Tab does nothing.
        if (Input.GetKeyDown(KeyCode.Tab))
        {
            // LoginMenu
            if (transform.Find("userNameInput").gameObject == EventSystem.current.currentSelectedGameObject)
            {
                EventSystem.current.SetSelectedGameObject(transform.Find("password").gameObject);
            } 
            else if (transform.Find("password").gameObject == EventSystem.current.currentSelectedGameObject)
            {
                EventSystem.current.SetSelectedGameObject(transform.Find("Login").gameObject);
            } 
            else if (transform.Find("Login").gameObject == EventSystem.current.currentSelectedGameObject)
            {
                EventSystem.current.SetSelectedGameObject(transform.Find("userNameInput").gameObject);
            } 
            else if (ForgotPasswordMenu2.transform.Find("CodeInput").gameObject == EventSystem.current.currentSelectedGameObject)
            {
                EventSystem.current.SetSelectedGameObject(ForgotPasswordMenu2.transform.Find("PasswordInput").gameObject);
            }
            else if (ForgotPasswordMenu2.transform.Find("PasswordInput").gameObject == EventSystem.current.currentSelectedGameObject)
            {
                EventSystem.current.SetSelectedGameObject(ForgotPasswordMenu2.transform.Find("PassworConfirmdInput").gameObject);
            }
            else if (ForgotPasswordMenu2.transform.Find("PassworConfirmdInput").gameObject == EventSystem.current.currentSelectedGameObject)
            {
                EventSystem.current.SetSelectedGameObject(ForgotPasswordMenu2.transform.Find("Finish").gameObject);
            }
            else if (ForgotPasswordMenu2.transform.Find("Finish").gameObject == EventSystem.current.currentSelectedGameObject)
            {
                EventSystem.current.SetSelectedGameObject(ForgotPasswordMenu2.transform.Find("CodeInput").gameObject);
            }
        }    
    }

    /// <summary>
    /// Standard shows the password text and Password masks it. ForceLabelUpdate redraws the field
    /// so the change shows without new input.
    /// </summary>
    void changePasswordVisibility(bool isOn){

        if (isOn) {
            transform.Find("password").GetComponent<TMP_InputField>().contentType = TMP_InputField.ContentType.Standard;
        } else {
            transform.Find("password").GetComponent<TMP_InputField>().contentType = TMP_InputField.ContentType.Password;
        }
        transform.Find("password").GetComponent<TMP_InputField>().ForceLabelUpdate();
    }

    /// <summary>
    /// One toggle drives both new-password fields of the second reset panel together.
    /// </summary>
    void changePasswordVisibility2(bool isOn){

        if (isOn) {
            ForgotPasswordMenu2.transform.Find("PasswordInput").GetComponent<TMP_InputField>().contentType = TMP_InputField.ContentType.Standard;
            ForgotPasswordMenu2.transform.Find("PassworConfirmdInput").GetComponent<TMP_InputField>().contentType = TMP_InputField.ContentType.Standard;
        } else {
            ForgotPasswordMenu2.transform.Find("PasswordInput").GetComponent<TMP_InputField>().contentType = TMP_InputField.ContentType.Password;
            ForgotPasswordMenu2.transform.Find("PassworConfirmdInput").GetComponent<TMP_InputField>().contentType = TMP_InputField.ContentType.Password;
        }
        ForgotPasswordMenu2.transform.Find("PasswordInput").GetComponent<TMP_InputField>().ForceLabelUpdate();
        ForgotPasswordMenu2.transform.Find("PassworConfirmdInput").GetComponent<TMP_InputField>().ForceLabelUpdate();
    }

    private ProfileMenu profileMenu;        // Reference to the profile menu

    private GameObject ForgotPasswordMenu1;
    private Vector3 ForgotPasswordMenu1Pos;
    private GameObject ForgotPasswordMenu2;
    private Vector3 ForgotPasswordMenu2Pos;
    /// <summary>
    /// Increments toggleDepth and disables the other buttons, then restores the panel's position
    /// and clears its email field.
    /// </summary>
    public void ForgotPasswordMenu1Appear() 
    {
        toggleDepth++;
        allButtonsDisable();
        ForgotPasswordMenu1.transform.position = ForgotPasswordMenu1Pos;
        ForgotPasswordMenu1.transform.Find("EmailInput").GetComponent<TMP_InputField>().text = "";
    }

    public void ForgotPasswordMenu1DisAppear() 
    {
        // The guard keeps toggleDepth at zero or above. allButtonsEnable still runs even when the
        // depth was already zero.
        if (toggleDepth > 0)
        {
            toggleDepth--;
        }
        allButtonsEnable();
        // Hiding only moves the panel, so its email text stays readable by SendCodeAndPassword.
        ForgotPasswordMenu1.transform.position = new Vector3(0f,3000f,0f);
    }

    /// <summary>
    /// Opens the code-and-new-password panel with all three fields cleared, counting one more level
    /// in toggleDepth.
    /// </summary>
    public void ForgotPasswordMenu2Appear() 
    {
        toggleDepth++;
        allButtonsDisable();
        ForgotPasswordMenu2.transform.position = ForgotPasswordMenu2Pos;
        ForgotPasswordMenu2.transform.Find("CodeInput").GetComponent<TMP_InputField>().text = "";
        ForgotPasswordMenu2.transform.Find("PasswordInput").GetComponent<TMP_InputField>().text = "";
        ForgotPasswordMenu2.transform.Find("PassworConfirmdInput").GetComponent<TMP_InputField>().text = "";
    }

    public void ForgotPasswordMenu2DisAppear() 
    {
        if (toggleDepth > 0)
        {
            toggleDepth--;
        }
        allButtonsEnable();
        ForgotPasswordMenu2.transform.position = new Vector3(0f,3000f,0f);
    }

    public void ForgotPasswordSendEmailEnter()
    {
        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
        {
            ForgotPasswordSendEmail();
        }
    }

    public async void ForgotPasswordSendEmail() 
    {
        string email = ForgotPasswordMenu1.transform.Find("EmailInput").GetComponent<TMP_InputField>().text;

        // An empty address gets its own message before IsValidEmail is tried. Only an address that
        // passes both checks is sent.
        if (email == "")
        {
            WriteTextWithOkMenu("Email cannot be empty.", Color.red, 650, 650, 40);
        }
        else if (!IsValidEmail(email)) 
        {
            WriteTextWithOkMenu("Please enter your email address!", Color.red, 650, 650, 40);
        }
        else
        {
            // The bare email string is the request payload. On success the first panel is closed
            // and the second opened, while the email text stays in the first panel.
            SendData(email, "auth/forgotpassword", CrudMethods.Post, (string json) => {
                ForgotPasswordMenu1DisAppear();
                ForgotPasswordMenu2Appear();
            }, "Reseting password failed");
        }
    }

    public void SendCodeAndPasswordEnter()
    {
        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
        {
            SendCodeAndPassword();
        }
    }

    public async void SendCodeAndPassword() 
    {
        string code = ForgotPasswordMenu2.transform.Find("CodeInput").GetComponent<TMP_InputField>().text;
        // The email comes from the first panel's field, which still holds the address that was
        // submitted there.
        string email = ForgotPasswordMenu1.transform.Find("EmailInput").GetComponent<TMP_InputField>().text;
        string password = ForgotPasswordMenu2.transform.Find("PasswordInput").GetComponent<TMP_InputField>().text;
        string passwordConfirm = ForgotPasswordMenu2.transform.Find("PassworConfirmdInput").GetComponent<TMP_InputField>().text;

        // This is the only client-side check, an exact string comparison. Two empty passwords are
        // equal and so are sent.
        if (password != passwordConfirm) {
            WriteTextWithOkMenu("Passwords do not match. Please try again!", Color.red, 650, 650, 40);
        } else {
            var verification = new ForgotPasswordVerificationViewModel
            {
                Email = email,
                Code = code,
                Password = password
            };

            SendData(verification, "auth/forgotpasswordconfirm", CrudMethods.Post, ResetPasswordSuccess, "Changing password failed");
        }
    }

    /// <summary>
    /// A successful reset returns a token that is passed to Login, so the user ends up logged in.
    /// The second panel closes, which lowers toggleDepth, and the main menu is shown.
    /// </summary>
    private void ResetPasswordSuccess(string json) {
        Login(json);
        ForgotPasswordMenu2DisAppear();
        mainMenu.Appear();
        mainMenu.WriteTextWithOkMenu("You have successfully changed your password.", Color.green, 650, 650, 40);
        DisAppear();
    }

    // Objects that store models

    // Login token model
    public class TokenModel
    {
        public String Token { get; set; }
        public DateTime Expiration { get; set; }
        public String UserName { get; set; }
        public bool Admin { get; set; }
    }

    /// <summary>
    /// The payload posted to auth/forgotpasswordconfirm.
    /// </summary>
    public class ForgotPasswordVerificationViewModel
    {
        public String Email { get; set; }
        public String Code { get; set; }
        public String Password { get; set; }
    }
}

/// <summary>
/// The credentials payload for the auth endpoint. ProfileMenu also sends it to auth/deleteprofile.
/// </summary>
public class LoginViewModel
{
    public String UserName { get; set; }
    public String Password { get; set; }
}
