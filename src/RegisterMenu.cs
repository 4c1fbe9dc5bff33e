/*
 * Registration screen that checks a username, email and password locally, sends them to the
 * server, and then asks for an emailed code before logging the user in. RegisterButton validates
 * the form through checkDataCorrectness and sends a PUT to "auth". Its callback opens the email
 * confirmation menu, where EmailVerifyClick posts the code and the email field's current text to
 * "auth/confirmemail". VerifySuccess then logs in with the returned JSON and hands control to the
 * main menu. Start wires the input filters and the show-password toggle, hides the confirmation
 * menu and then this menu, and Tab moves focus around the form in a fixed loop.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

public class RegisterMenu : AuthMenu
{
    private ProfileMenu profileMenu;
    /// <summary>
    /// Set in the Inspector. VerifySuccess shows it and writes the success message on it, so it
    /// must be assigned before a verification can finish.
    /// </summary>
    [SerializeField] private MainMenu mainMenu;
    /// <summary>
    /// Hides the base Update. On Tab it moves focus one step along the loop email, username,
    /// password, confirmation, Privacy, Terms, consent toggle, Register and back to email. If focus
    /// is on none of these, nothing changes. Every named child must exist, since a failed Find
    /// makes the .gameObject access throw.
    /// </summary>
    private new void Update()
    {
        if (Input.GetKeyDown(KeyCode.Tab))
        {
            if (transform.Find("emailInput").gameObject == UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject)
            {
                UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(transform.Find("userNameInput").gameObject);
            }
            else if (transform.Find("userNameInput").gameObject == UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject)
            {
                UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(transform.Find("password").gameObject);
            }
            else if (transform.Find("password").gameObject == UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject)
            {
                UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(transform.Find("passwordConfirm").gameObject);
            }
            else if (transform.Find("passwordConfirm").gameObject == UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject)
            {
                UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(transform.Find("Privacy").gameObject);
            }
            else if (transform.Find("Privacy").gameObject == UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject)
            {
                UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(transform.Find("Terms os Service").gameObject);
            }
            else if (transform.Find("Terms os Service").gameObject == UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject)
            {
                UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(transform.Find("Accept things").transform.Find("Toggle").gameObject);
            }
            else if (transform.Find("Accept things").transform.Find("Toggle").gameObject == UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject)
            {
                UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(transform.Find("Register").gameObject);
            }
            else if (transform.Find("Register").gameObject == UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject)
            {
                UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(transform.Find("emailInput").gameObject);
            }
        }
    }

    /// <summary>
    /// Hides the base Start and calls base.Start itself after the wiring below, then hides this
    /// menu, so the form starts closed.
    /// </summary>
    private protected new void Start()
    {
        // Looks for a sibling named ProfileMenu. The null-conditional chain leaves the field null
        // instead of throwing when there is no parent or no such sibling.
        profileMenu = transform?.parent?.Find("ProfileMenu")?.gameObject.GetComponent<ProfileMenu>();

        var emailInput = transform.Find("emailInput").GetComponent<TMP_InputField>();
        // Filters typed characters as they are entered; the full address is checked again in
        // checkDataCorrectness.
        emailInput.onValidateInput += ValidateInputEmail;

        var userNameInput = transform.Find("userNameInput").GetComponent<TMP_InputField>();
        // Username characters pass through ValidateInputUser as they are typed; the only later
        // username check here is for emptiness.
        userNameInput.onValidateInput += ValidateInputUser;

        // Toggling show-password switches both password fields between masked and plain text
        // through changePasswordVisibility.
        transform.Find("ShowPasswordToggle").gameObject.GetComponent<Toggle>()
            .onValueChanged.AddListener(changePasswordVisibility);

        emailConfirmMenu = transform.Find("EmailConfirmMenu").gameObject;
        // The position is read from the scene before the confirmation menu is hidden on the next
        // line.
        emailConfirmMenuPos = emailConfirmMenu.transform.position;
        EmailConfirmMenuDisAppear();

        base.Start();
        DisAppear();
    }

    public override void Appear()
    {
        // törli az udvariasság kedvéért az input mezőket
        transform.Find("userNameInput").GetComponent<TMP_InputField>().text = "";
        transform.Find("emailInput").GetComponent<TMP_InputField>().text = "";
        transform.Find("password").GetComponent<TMP_InputField>().text = "";
        transform.Find("passwordConfirm").GetComponent<TMP_InputField>().text = "";
        // Consent is cleared each time, so the user has to tick it again on every visit to pass
        // checkDataCorrectness.
        transform.Find("Accept things").transform.Find("Toggle").gameObject.GetComponent<Toggle>().isOn = false;
        // Setting isOn to false fires onValueChanged when the toggle was on. That runs
        // changePasswordVisibility(false) and masks both password fields again.
        transform.Find("ShowPasswordToggle").gameObject.GetComponent<Toggle>().isOn = false;

        base.Appear();
    }

    /// <summary>
    /// Acts only when Return or keypad Enter went down in the current frame, so calls made in other
    /// frames leave the form alone.
    /// </summary>
    public void RegisterEnter()
    {
        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
        {
            RegisterButton();
        }
    }

    /// <summary>
    /// Besides the base lock-out, also makes the consent toggle non-interactive.
    /// </summary>
    public override void allButtonsDisable()
    {
        base.allButtonsDisable();
        transform.Find("Accept things").transform.Find("Toggle").GetComponent<Toggle>().interactable = false;
    }

    /// <summary>
    /// Undoes allButtonsDisable, including the consent toggle.
    /// </summary>
    public override void allButtonsEnable()
    {
        base.allButtonsEnable();
        transform.Find("Accept things").transform.Find("Toggle").GetComponent<Toggle>().interactable = true;
    }

    /// <summary>
    /// Shows the fixed privacy policy text in the OK dialog, with the same trailing arguments as
    /// the other dialogs of this menu.
    /// </summary>
    public void PrivacyClick()
    {
        WriteTextWithOkMenu(@"Privacy Policy

Effective date: 2025.08.30

This is a hobby project, but your privacy is still important. This document explains what data is collected and how it is used.

Who is responsible

The data controller is Jane Doe.
You can contact me at support@mail.example for any questions or requests about your data.

What data is collected

Username: identifies you in the game. It will be visible to others if you upload a map or play PvP.

Email address: used for account confirmation, password resets, and important account changes.

Password: used to secure your account (stored securely in encrypted form).

Why the data is collected

The data is used to create and manage your account, allow login, and keep your account secure. Emails are only sent for account confirmation, password resets, or when you change your email.

How long data is kept

Your data is stored as long as your account exists. If you delete your account, your data will be removed.

Your rights

You can:

Delete your account at any time.

Change your email or password.

Request information about your stored data.
Note: usernames cannot be changed once chosen.

Where data is stored

Your data is stored on Microsoft Azure servers.",
        Color.black, 650, 650, 40);
    }

    /// <summary>
    /// Shows the fixed terms text in the same way as PrivacyClick.
    /// </summary>
    public void TermsClick()
    {
        WriteTextWithOkMenu(@"Terms of Service

Effective date: 2025.08.30

These Terms of Service govern your use of this hobby project. By registering and using the service, you agree to the following terms.

Use of the service

You may create an account with a username, email address, and password.

Usernames are public and will be visible if you upload a map or play PvP.

You are responsible for keeping your login details secure.

User responsibilities

Do not use cheats, exploits, or any unfair methods to gain an advantage in PvP.

Uploaded maps must be your own creations. Modified versions of your own maps are allowed, but do not re-upload the same or slightly altered versions multiple times.

Do not upload maps with offensive, harmful, or trolling content.

Respect other players and play fairly.

If you violate these rules, your account may be suspended or deleted.

Data and privacy

Your data is handled according to the Privacy Policy. Please read it carefully.

Availability

This is a hobby project and may change or be discontinued at any time without prior notice. No guarantees are made about uptime, data availability, or long-term support.

Contact

For any questions about these terms, you can contact Jane Doe at support@mail.example.",
        Color.black, 650, 650, 40);
    }

    /// <summary>
    /// Runs the checks in a fixed order and stops at the first failure, showing its red message and
    /// returning false: consent, empty username, empty email, email format through IsValidEmail,
    /// then password match. For example, with consent ticked, username "a" and an empty email, the
    /// result is false with "Email cannot be empty.", and the passwords are never compared.
    /// </summary>
    private bool checkDataCorrectness(string register_userName, string register_email, string register_password, string register_passwordConfirm)
    {
        if (!transform.Find("Accept things").transform.Find("Toggle").gameObject.GetComponent<Toggle>().isOn)
        {
            WriteTextWithOkMenu("You cannot register without accepting the Terms of Service and Privacy Policy!", Color.red, 650, 650, 40);
            return false;
        }
        if (register_userName == "")
        {
            WriteTextWithOkMenu("Username cannot be empty.", Color.red, 650, 650, 40);
            return false;
        }
        if (register_email == "")
        {
            WriteTextWithOkMenu("Email cannot be empty.", Color.red, 650, 650, 40);
            return false;
        }
        if (!IsValidEmail(register_email))
        {
            WriteTextWithOkMenu("Please enter your email address!", Color.red, 650, 650, 40);
            return false;
        }
        if (register_password != register_passwordConfirm)
        {
            WriteTextWithOkMenu("Passwords do not match. Please try again!", Color.red, 650, 650, 40);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Reads the four fields and returns at once after checkDataCorrectness has shown its message.
    /// Otherwise it sends the username, email and password with a PUT to "auth". The confirmation
    /// is not sent; it only takes part in the local match check. The lambda passed to SendData
    /// opens the email confirmation menu, and the last argument is the message text handed to
    /// SendData.
    /// </summary>
    public async void RegisterButton()
    {
        string register_userName = transform.Find("userNameInput").GetComponent<TMP_InputField>().text;
        string register_email = transform.Find("emailInput").GetComponent<TMP_InputField>().text;
        string register_password = transform.Find("password").GetComponent<TMP_InputField>().text;
        string register_passwordConfirm = transform.Find("passwordConfirm").GetComponent<TMP_InputField>().text;

        if (!checkDataCorrectness(register_userName, register_email, register_password, register_passwordConfirm))
        {
            return;
        }
        

        RegisterViewModel data = new RegisterViewModel
        {
            UserName = register_userName,
            Email = register_email,
            Password = register_password
        };

        SendData(data, "auth", CrudMethods.Put, json =>
        {
            EmailConfirmMenuAppear();
        }, "Registration password failed");
    }
    /// <summary>
    /// When isOn is true, both password fields show plain text; when false, they are masked.
    /// ForceLabelUpdate redraws both fields at once, so the change shows without new typing.
    /// </summary>
    private void changePasswordVisibility(bool isOn)
    {
        if (isOn)
        {
            transform.Find("password").GetComponent<TMP_InputField>().contentType = TMP_InputField.ContentType.Standard;
            transform.Find("passwordConfirm").GetComponent<TMP_InputField>().contentType = TMP_InputField.ContentType.Standard;
        }
        else
        {
            transform.Find("password").GetComponent<TMP_InputField>().contentType = TMP_InputField.ContentType.Password;
            transform.Find("passwordConfirm").GetComponent<TMP_InputField>().contentType = TMP_InputField.ContentType.Password;
        }
        transform.Find("password").GetComponent<TMP_InputField>().ForceLabelUpdate();
        transform.Find("passwordConfirm").GetComponent<TMP_InputField>().ForceLabelUpdate();
    }

    /// <summary>
    /// Same current-frame Enter check as RegisterEnter, leading to EmailVerifyClick.
    /// </summary>
    public void EmailVerifyEnter() 
    {
        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
        {
            EmailVerifyClick();
        }
    }

    /// <summary>
    /// Pairs the code typed in the confirmation menu with the registration form's email field as it
    /// reads now. Editing that field after registering therefore sends the code with the new text.
    /// The loading icon is shown before SendData posts to "auth/confirmemail" with VerifySuccess as
    /// the callback.
    /// </summary>
    public async void EmailVerifyClick()
    {
        string emailCode = emailConfirmMenu.transform.Find("CodeInput").GetComponent<TMP_InputField>().text;
        string email = transform.Find("emailInput").GetComponent<TMP_InputField>().text;
        LoadingIconAppear();

        VerificationViewModel data = new VerificationViewModel
        {
            Email = email,
            Code = emailCode
        };

        SendData(data, "auth/confirmemail", CrudMethods.Post, VerifySuccess, "Verification failed");
    }

    /// <summary>
    /// Passes the server's JSON to LoginMenu.Login, then closes the confirmation menu and opens the
    /// main menu. The green message is written on the main menu rather than here, because this menu
    /// hides itself as the last step.
    /// </summary>
    private void VerifySuccess(string json)
    {
        LoginMenu.Login(json);

        EmailConfirmMenuDisAppear();
        mainMenu.Appear();
        mainMenu.WriteTextWithOkMenu("You have successfully registered.", Color.green, 650, 650, 40);
        DisAppear();
    }

    public class IdentityError
    {
        public string Code { get; set; }
        public string Description { get; set; }
    }
}


/// <summary>
/// Body of the confirmation request built by EmailVerifyClick.
/// </summary>
public class VerificationViewModel
{
    public string Email { get; set; }
    public string Code { get; set; }
}

/// <summary>
/// Body of the registration request built by RegisterButton. It has no field for the password
/// confirmation.
/// </summary>
public class RegisterViewModel
{
    public string UserName { get; set; }
    public string Email { get; set; }
    public string Password { get; set; }
}

public class UserInfo
{
    public string UserName { get; set; }
    public string Email { get; set; }
}
