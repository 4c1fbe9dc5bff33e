/*
 * Drives the change-password form for the logged-in account. Appear clears the three password
 * fields, resets the visibility toggle and shows the user name. UpdateButton checks that the two
 * new-password entries match and asks for confirmation, after which changeConfirm posts the old
 * and new passwords to auth/updatepassword. The visibility toggle switches all three fields
 * between masked and plain text together.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using System.Net.Http;
using UnityEngine.Networking;

public class UpdatePasswordMenu : AuthMenu
{
    private ProfileMenu profileMenu;

    [SerializeField] private MainMenu mainMenu;

    /// <summary>
    /// Request data for auth/updatepassword: the current password and its replacement.
    /// </summary>
    public class UpdatePasswordViewModel
    {
        public string OldPassword { get; set; }
        public string NewPassword { get; set; }
    }

    /// <summary>
    /// Tab cycles through newPassword, newPasswordConfirm, oldPassword and ChangeButton, then back
    /// to newPassword. Focus on any other control is left alone.
    /// </summary>
    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Tab))
        {
            if (transform.Find("newPassword").gameObject == EventSystem.current.currentSelectedGameObject)
            { EventSystem.current.SetSelectedGameObject(transform.Find("newPasswordConfirm").gameObject); }
            else if (transform.Find("newPasswordConfirm").gameObject == EventSystem.current.currentSelectedGameObject)
            { EventSystem.current.SetSelectedGameObject(transform.Find("oldPassword").gameObject); }
            else if (transform.Find("oldPassword").gameObject == EventSystem.current.currentSelectedGameObject)
            { EventSystem.current.SetSelectedGameObject(transform.Find("ChangeButton").gameObject); }
            else if (transform.Find("ChangeButton").gameObject == EventSystem.current.currentSelectedGameObject)
            { EventSystem.current.SetSelectedGameObject(transform.Find("newPassword").gameObject); }
        }
    }

    /// <summary>
    /// Hides the base Start with new. It adds the toggle listener, calls base.Start, and then calls
    /// DisAppear.
    /// </summary>
    new private protected void Start()
    {
        profileMenu = transform?.parent?.Find("ProfileMenu")?.gameObject.GetComponent<ProfileMenu>();
        transform.Find("ShowPasswordToggle").gameObject.GetComponent<Toggle>().onValueChanged.AddListener(changePasswordVisibility);
        base.Start();
        DisAppear();
    }
    public override void Appear()
    {
        transform.Find("newPassword").GetComponent<TMP_InputField>().text = "";
        transform.Find("newPasswordConfirm").GetComponent<TMP_InputField>().text = "";
        transform.Find("oldPassword").GetComponent<TMP_InputField>().text = "";
        // If the toggle was on, turning it off runs changePasswordVisibility(false), which masks
        // all three fields again.
        transform.Find("ShowPasswordToggle").gameObject.GetComponent<Toggle>().isOn = false;
        base.Appear();

        // Shows the logged-in name, or "Logged out" when there is no session.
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
    /// Acts only on a frame where Return or keypad Enter was pressed.
    /// </summary>
    public void UpdateEnter()
    {
        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
        {
            UpdateButton();
        }
    }
    /// <summary>
    /// Only equality of the two new entries is checked locally, so two empty entries also reach the
    /// confirmation question. The lambda captures the values read at click time.
    /// </summary>
    public async void UpdateButton()
    {
        string update_newPassword = transform.Find("newPassword").GetComponent<TMP_InputField>().text;
        string confirmPassword = transform.Find("newPasswordConfirm").GetComponent<TMP_InputField>().text;
        string update_oldPassword = transform.Find("oldPassword").GetComponent<TMP_InputField>().text;


        if (update_newPassword != confirmPassword)
        {
            WriteTextWithOkMenu("Passwords do not match. Please try again!", Color.red, 650, 650, 40);
        }
        else
        {
            AskQuestionWithConfirmMenu("Do you want to change you password?", () => changeConfirm(
                update_newPassword, update_oldPassword));
   
        }
    }

    /// <summary>
    /// Builds the model and posts it. SendData's success callback shows a green notice, and "Change
    /// password failed" is its failure text.
    /// </summary>
    public async void changeConfirm(string update_newPassword, string update_oldPassword)
    {
        UpdatePasswordViewModel model = new UpdatePasswordViewModel();
        model.OldPassword = update_oldPassword;
        model.NewPassword = update_newPassword;
        SendData(model, "auth/updatepassword", CrudMethods.Post, json =>
        {
            WriteTextWithOkMenu("You have successfully changed your password.", Color.green, 650, 650, 40);
        }, "Change password failed");
    }

    /// <summary>
    /// Applies the same content type to all three fields so they are shown or masked together.
    /// ForceLabelUpdate redraws each field so the change appears without further typing.
    /// </summary>
    private void changePasswordVisibility(bool isOn)
    {
        if (isOn)
        {
            transform.Find("newPassword").GetComponent<TMP_InputField>().contentType =
                TMP_InputField.ContentType.Standard;
            transform.Find("newPasswordConfirm").GetComponent<TMP_InputField>().contentType =
                TMP_InputField.ContentType.Standard;
            transform.Find("oldPassword").GetComponent<TMP_InputField>().contentType =
                TMP_InputField.ContentType.Standard;
        }
        else
        {
            transform.Find("newPassword").GetComponent<TMP_InputField>().contentType =
                TMP_InputField.ContentType.Password;
            transform.Find("newPasswordConfirm").GetComponent<TMP_InputField>().contentType =
                TMP_InputField.ContentType.Password;
            transform.Find("oldPassword").GetComponent<TMP_InputField>().contentType =
                TMP_InputField.ContentType.Password;
        }
        transform.Find("newPassword").GetComponent<TMP_InputField>().ForceLabelUpdate();
        transform.Find("newPasswordConfirm").GetComponent<TMP_InputField>().ForceLabelUpdate();
        transform.Find("oldPassword").GetComponent<TMP_InputField>().ForceLabelUpdate();
    }
}
