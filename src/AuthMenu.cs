/*
 * Shared base for login-style menus. It extends Menu's button locking to a child toggle named
 * ShowPasswordToggle, supplies character filters and an email check for input fields, and shows or
 * hides an email confirmation panel. Showing the panel raises the inherited toggleDepth and locks
 * the buttons. Hiding it lowers the depth and unlocks only at zero, so nested popups must be
 * closed in matching pairs. A subclass must assign emailConfirmMenu and its position before either
 * method runs.
 */
using UnityEngine;
using UnityEngine.Networking;
using TMPro;
using UnityEngine.UI;
using static Menu;
using System.Runtime.CompilerServices;

public abstract class AuthMenu : Menu
{
    protected GameObject emailConfirmMenu;
    protected Vector3 emailConfirmMenuPos;
    
    private protected void Start()
    {
        
    }

    
    public override void allButtonsDisable()
    {
        base.allButtonsDisable();
        Transform TogglePasswordTransform = transform.Find("ShowPasswordToggle");
        if (TogglePasswordTransform != null)
        {
            Toggle toggle = TogglePasswordTransform.GetComponent<Toggle>();
            if(toggle != null) 
            {
                toggle.interactable = false; 
            }
        }

    }

    public override void allButtonsEnable()
    {
        base.allButtonsEnable();
        Transform TogglePasswordTransform = transform.Find("ShowPasswordToggle");
        if(TogglePasswordTransform != null) 
        {
            Toggle toggle = TogglePasswordTransform.GetComponent<Toggle>();
            if(toggle != null) 
            {
                toggle.interactable = true; 
            }
        }
    }

    /// <summary>
    /// Accepts only strings that MailAddress parses and that equal the parsed Address, which
    /// rejects input carrying a display name or surrounding spaces. Null or malformed text lands in
    /// the catch and returns false.
    /// </summary>
    protected bool IsValidEmail(string email)
    {
        try 
        {
            var addr = new System.Net.Mail.MailAddress(email);
            return addr.Address == email;
        } 
        catch 
        {
            return false;
        }
    }

    /// <summary>
    /// Returning '\0' drops the typed character: email fields refuse spaces and tabs, while user
    /// fields refuse only tabs.
    /// </summary>
    protected char ValidateInputEmail(string text, int charIndex, char addedChar)
    {
        if (addedChar == ' ' || addedChar == '\t')
            return '\0';
        return addedChar;
    }

    protected char ValidateInputUser(string text, int charIndex, char addedChar)
    {
        if (addedChar == '\t')
            return '\0';
        return addedChar;
    }


    public void EmailConfirmMenuAppear()
    {
        toggleDepth++;
        allButtonsDisable();
        emailConfirmMenu.transform.position = emailConfirmMenuPos;
        // Clears the code field every time the panel opens; it expects a child named CodeInput
        // holding a TMP_InputField.
        emailConfirmMenu.transform.Find("CodeInput").GetComponent<TMP_InputField>().text = "";
    }

    public void EmailConfirmMenuDisAppear()
    {
        if(toggleDepth > 0) 
        {
            toggleDepth--;   
        }
        if(toggleDepth <= 0)
        {
            allButtonsEnable();
        }
        emailConfirmMenu.transform.position = new Vector3(0,3000,0);
    }

}
