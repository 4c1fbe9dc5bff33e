/*
 * Shows the details of one chosen level and carries out its actions. Init caches the positions of
 * the panel and its two sub-panels before hiding them, and Appear binds the MyLevelButton whose
 * name, file name and number every later action reads. Sub-panels are shown by moving them back to
 * their cached place and hidden by moving them to (0, 3000, 0). Each show disables this menu's
 * buttons and each hide enables them again.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

/// <summary>
/// Detail panel of one of the player's own levels: play, build, rename and delete. It is a child
/// menu, so re-enabling its own buttons leaves the parent menu blocked.
/// </summary>
public class SelectedLevelMenu : Menu
{
    protected Vector3 originalPos;

    protected GameObject confirmDeleteMenu;
    protected Vector3 confirmDeleteMenuPos;

    protected GameObject renameMenu;
    private Vector3 renameMenuPos;
    protected Transform textInput;

    private MyLevelButton selectedButton;

    /// <summary>
    /// Positions are read before anything is hidden, since showing restores them.
    /// </summary>
    public virtual void Init()
    {
        isChildMenu = true;
        originalPos = transform.position;

        confirmDeleteMenu = transform.Find("ConfirmDelete_menu").gameObject;
        confirmDeleteMenuPos = confirmDeleteMenu.transform.position;
        renameMenu = transform.Find("Rename_menu").gameObject;
        renameMenuPos = renameMenu.transform.position;
        textInput = renameMenu.transform.Find("Name_input");

        ConfirmDeleteMenuDisAppear();
        RenameMenuDisAppear();
        DisAppear();
    }

    public void Appear(MyLevelButton selectedButton)
    {
        // Every action below reads this field, so calling one of them before Appear dereferences a
        // null button.
        this.selectedButton = selectedButton;
        transform.position = originalPos;
        // Last sibling is drawn last by the UI, so the panel covers its siblings.
        transform.SetAsLastSibling();
        transform.Find("Name").GetComponent<TextMeshProUGUI>().text = selectedButton.Name;

        // Closing both sub-panels here keeps a confirm or rename panel left open for the previous
        // level from carrying over.
        ConfirmDeleteMenuDisAppear();
        RenameMenuDisAppear();
    }

    protected void ButtonsDisable()
    {
        allButtonsDisable();
    }

    public virtual void ConfirmDeleteMenuAppear()
    {
        confirmDeleteMenu.transform.position = confirmDeleteMenuPos;
        confirmDeleteMenu.transform.Find("Text").GetComponent<TextMeshProUGUI>().text = "Do you want to delete " + selectedButton.Name + "?";
        ButtonsDisable();
    }

    public void ConfirmDeleteMenuDisAppear()
    {
        confirmDeleteMenu.transform.position = new Vector3(0, 3000, 0);
        allButtonsEnable();
    }

    public virtual void RenameMenuAppear()
    {
        renameMenu.transform.position = renameMenuPos;
        textInput.GetComponent<TMP_InputField>().text = selectedButton.Name;
        ButtonsDisable();
        // Gives the name field keyboard focus, so typing starts without a click.
        EventSystem.current.SetSelectedGameObject(textInput.gameObject);
    }

    public void RenameMenuDisAppear()
    {
        renameMenu.transform.position = new Vector3(0, 3000, 0);
        allButtonsEnable();
    }

    public virtual void PLay_Click()
    {
        Menu.ButtonToggle = false;
        LoadingIconAppear();
        SceneManager.LoadSceneAsync("Game");
        // LoadSceneAsync only begins the load, so this call runs before the Game scene replaces
        // the current one.
        CarManager.SetMyLevel(selectedButton.FileName, selectedButton.Name, selectedButton.buttonNumber);
    }

    public virtual void Build_Click()
    {
        Menu.ButtonToggle = false;
        LoadingIconAppear();
        SceneManager.LoadSceneAsync("Game");
        CarManager.SetMyLevel(selectedButton.FileName, selectedButton.Name, selectedButton.buttonNumber, true);
    }

    public virtual void FinalRename()
    {
        RenameMenuDisAppear();
        string name = textInput.GetComponent<TMP_InputField>().text;
        selectedButton.Rename(name);
        transform.Find("Name").GetComponent<TextMeshProUGUI>().text = name;
    }

    public virtual void FinalDelete()
    {
        ConfirmDeleteMenuDisAppear();
        // Removal is left to the MyMapsMenu component, which must sit on this panel's parent.
        transform.parent.GetComponent<MyMapsMenu>().Delete(selectedButton);
    }
}
