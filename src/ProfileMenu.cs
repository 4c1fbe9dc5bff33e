/*
 * Shows the profile screen with either the login and register buttons or the account actions,
 * chosen by LoginMenu's static login state, and routes to the sibling menus. Start runs the base
 * Start, creates the ApiClient, and caches each button and the delete panel with their start
 * positions. It also finds the sibling menus under the same parent and stores them in static
 * fields, wires the delete panel's show-password toggle and hides itself. Forward navigation first
 * runs apiClient.CheckServerAndRun as a coroutine and switches menus only inside its callback,
 * while the Back methods switch directly. Deleting a profile goes through the delete panel, a
 * confirmation question and a POST to auth/deleteprofile, and ends in a logout.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ProfileMenu : AuthMenu
{
    // Reference to the webapi
    public static ApiClient apiClient;       // The api client
    public static LoginMenu loginMenu;      // Reference to the login menu
    public static RegisterMenu registerMenu;    // Reference to the register menu
    public static UpdateEmailMenu updateEmailMenu;        // Reference to the update email menu
    public static UpdatePasswordMenu updatePasswordMenu;        // Reference to the update password menu

    // Lifecycle methods
    // Called on the first frame
    private protected void Start()
    {
        // Invoke the base
        base.Start();

        // Created after the base Start, so the CheckServerAndRun coroutines can only run once this
        // menu has started.
        apiClient = new ApiClient(this);
        loginButton = transform.Find("Login").gameObject;
        logoutButton = transform.Find("Logout").gameObject;
        registerButton = transform.Find("Register").gameObject;
        updateEmail = transform.Find("UpdateEmail").gameObject;
        updatePassword = transform.Find("UpdatePassword").gameObject;
        deleteProfile = transform.Find("DeleteProfle").gameObject;
        // The delete panel is a sibling under the same parent, not a child, so it is found through
        // transform.parent.
        deleteMenu = transform.parent?.Find("DeleteMenu").gameObject;
        // Start positions are captured before anything is hidden, because Appear and
        // DeleteMenuAppear restore them.
        loginButtonPos = loginButton.transform.position;
        logoutButtonPos = logoutButton.transform.position;
        registerButtonPos = registerButton.transform.position;
        updateEmailPos = updateEmail.transform.position;
        updatePasswordPos = updatePassword.transform.position;
        deleteProfilePos = deleteProfile.transform.position;
        deleteMenuPos = deleteMenu.transform.position;

        loginMenu = transform?.parent?.Find("LoginMenu")?.gameObject.GetComponent<LoginMenu>();
        registerMenu = transform?.parent?.Find("RegisterMenu")?.gameObject.GetComponent<RegisterMenu>();
        updateEmailMenu = transform?.parent?.Find("UpdateEmailMenu")?.gameObject.GetComponent<UpdateEmailMenu>();
        updatePasswordMenu = transform?.parent?.Find("UpdatePasswordMenu")?.gameObject.GetComponent<UpdatePasswordMenu>();

        Toggle toggle = deleteMenu.transform.Find("ShowPasswordToggle").gameObject.GetComponent<Toggle>();
        toggle.onValueChanged.AddListener(changePasswordVisibility);

        // Hides the delete panel and re-enables the buttons, then hides the profile menu until
        // Appear is called.
        DeleteMenuDisAppear();
        DisAppear();
    }


    // Buttons
    public void StartLogin()
    {   
        // Run the server check, then show the login menu
        StartCoroutine(apiClient.CheckServerAndRun(() =>
        {
            // Runs only when CheckServerAndRun invokes this callback, so the profile menu stays up
            // until then.
            DisAppear();
            loginMenu.Appear();
        }));
    }

    public void StartRegister()
    {   
        // Run the server check, then show the register menu
        StartCoroutine(apiClient.CheckServerAndRun(() =>
        {
            DisAppear();
            registerMenu.Appear();
        }));
    }
    
    /// <summary>
    /// DisAppear followed by Appear rebuilds the button layout for the logged-out state before the
    /// message shows. Logging out sends no request.
    /// </summary>
    public void LogoutClick()
    {
        LoginMenu.Logout();
        DisAppear();
        Appear();
        WriteTextWithOkMenu("You have successfully logged out.", Color.green, 650, 650, 40);
    }

    public void UpdateEmailClick()
    {   
        // Run the server check, then show the update email menu
        StartCoroutine(apiClient.CheckServerAndRun(() =>
        {
            DisAppear();
            updateEmailMenu.Appear();
        }));
    }

    public void UpdatePasswordClick()
    {   
        // Run the server check, then show the update password menu
        StartCoroutine(apiClient.CheckServerAndRun(() =>
        {
            DisAppear();
            updatePasswordMenu.Appear();
        }));
    }

    /// <summary>
    /// The Back methods hide the sub-menu and reshow this one without a server check.
    /// </summary>
    public void LoginBack()
    {
        loginMenu.DisAppear();
        Appear();
    }


    public void RegisterBack()
    {
        registerMenu.DisAppear();
        Appear();
    }

    public void UpdateEmailBack()
    {
        updateEmailMenu.DisAppear();
        Appear();
    }

    public void UpdatePasswordBack()
    {
        updatePasswordMenu.DisAppear();
        Appear();
    }

    public override void Appear()
    {
        base.Appear();
        // Because isLoggedIn also checks expiry, an expired token gets the logged-out layout even
        // though Token is still stored.
        if (LoginMenu.isLoggedIn)
        {
            transform.Find("UserName").transform.Find("Text").GetComponent<TextMeshProUGUI>().text = LoginMenu.UserName;
            // Unused buttons are moved to y 1000 rather than disabled, and visible ones return to
            // their saved positions.
            loginButton.transform.position = new Vector3(0f,1000f,0f);
            registerButton.transform.position = new Vector3(0f,1000f,0f);
            logoutButton.transform.position = logoutButtonPos;
            updateEmail.transform.position = updateEmailPos;
            updatePassword.transform.position = updatePasswordPos;
            deleteProfile.transform.position = deleteProfilePos;
        } 
        else 
        {
            transform.Find("UserName").transform.Find("Text").GetComponent<TextMeshProUGUI>().text = "Logged out";
            loginButton.transform.position = loginButtonPos;
            registerButton.transform.position = registerButtonPos;
            logoutButton.transform.position = new Vector3(0f,1000f,0f);
            updateEmail.transform.position = new Vector3(0f,1000f,0f);
            updatePassword.transform.position = new Vector3(0f,1000f,0f);
            deleteProfile.transform.position = new Vector3(0f,1000f,0f);
        }
    }

    private GameObject loginButton;
    private Vector3 loginButtonPos;

    private GameObject logoutButton;
    private Vector3 logoutButtonPos;

    private GameObject registerButton;
    private Vector3 registerButtonPos;

    private GameObject updateEmail;
    private Vector3 updateEmailPos;

    private GameObject updatePassword;
    private Vector3 updatePasswordPos;

    private GameObject deleteProfile;
    private Vector3 deleteProfilePos;

    private GameObject deleteMenu;
    private Vector3 deleteMenuPos;

    /// <summary>
    /// Disables the other buttons, restores the panel, and clears the password field. It also
    /// resets the toggle, whose listener masks the field again. Unlike the LoginMenu panels, it
    /// does not change toggleDepth.
    /// </summary>
    public void DeleteMenuAppear() 
    {
        allButtonsDisable();
        deleteMenu.transform.position = deleteMenuPos;
        deleteMenu.transform.Find("PasswordInput").GetComponent<TMP_InputField>().text = "";
        deleteMenu.transform.Find("ShowPasswordToggle").gameObject.GetComponent<Toggle>().isOn = false;
    }

    public void DeleteMenuDisAppear() 
    {
        allButtonsEnable();
        deleteMenu.transform.position = new Vector3(0f,3000f,0f);
    }

    public void DeleteClick()
    {   
        // The server check runs before the delete panel opens.
        StartCoroutine(apiClient.CheckServerAndRun(() =>
        {
            DeleteMenuAppear();
        }));
    }

    public void DeleteEnter()
    {
        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
        {
            DeleteConfirmMenu();
        }
    }

    public void DeleteConfirmMenu()
    {
        // The panel closes first. The password is copied into a local before the question is
        // asked, so the confirm callback uses the text as it was at this moment.
        DeleteMenuDisAppear();
        string password = deleteMenu.transform.Find("PasswordInput").GetComponent<TMP_InputField>().text;
        AskQuestionWithConfirmMenu("Do you want to delete your profile?", () => DeleteProfileConfirm(password));
    }

    public async void DeleteProfileConfirm(String password)
    {   
        // The account is identified by the stored LoginMenu.UserName, paired with the typed
        // password.
        LoginViewModel login = new LoginViewModel();
        login.UserName = LoginMenu.UserName;
        login.Password = password;
        // On success the confirmation is written before Logout clears the token. This menu then
        // hides and the main menu appears.
        SendData(login, "auth/deleteprofile", CrudMethods.Post, (string json) => {
            WriteTextWithOkMenu("You have successfully deleted your profile.", Color.green, 650, 650, 40);
            LoginMenu.Logout();
            DisAppear();
            mainMenu.Appear();
        }, "Delete profile failed");
    }

    /// <summary>
    /// Switches the delete panel's password field between visible Standard text and masked Password
    /// text, then redraws it.
    /// </summary>
    private void changePasswordVisibility(bool isOn){

        if (isOn) {
            deleteMenu.transform.Find("PasswordInput").GetComponent<TMP_InputField>().contentType = TMP_InputField.ContentType.Standard;
        } else {
            deleteMenu.transform.Find("PasswordInput").GetComponent<TMP_InputField>().contentType = TMP_InputField.ContentType.Password;
        }
        deleteMenu.transform.Find("PasswordInput").GetComponent<TMP_InputField>().ForceLabelUpdate();
    }

    /// <summary>
    /// Assigned in the Unity inspector. It is shown after a profile is deleted.
    /// </summary>
    [SerializeField]
    private MainMenu mainMenu;      // Reference to the main menu
}
