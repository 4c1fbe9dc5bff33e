/*
 * Base for level-select buttons: reads the level number from the object's name, starts the Game
 * scene for it on click, and toggles interactability on hover.
 */
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using System.Linq;
using UnityEngine.SceneManagement;
using UnityEngine;

public abstract class LevelButtonClass: ButtonClass
{
    protected Color color;

    private MapMenu levelMenu;

    /// <summary>
    /// Parses the last space-separated word of the object name, e.g. "Level 12" gives 12.
    /// </summary>
    public int buttonNumber { get { return int.Parse(gameObject.name.Split(' ').Last()); } }

    public virtual async void OnClick()
    {
        levelMenu = GameObject.Find("Canvas").transform.Find("Levels Menu").GetComponent<MapMenu>();
        levelMenu.LoadingIconAppear();
        SceneManager.LoadSceneAsync("Game");

        CarManager.SetBuiltInLevel(buttonNumber);
    }

    public override void OnPointerEnter(PointerEventData eventData)
    {
        if (!Menu.ButtonToggle)
            AllowButton();
    }

    public override void OnPointerExit(PointerEventData eventData)
    {
        ToggleButton();
    }


    /// <summary>
    /// ToggleButton and AllowButton both reset color to the opaque normal colour and differ only in
    /// interactable.
    /// </summary>
    public void ToggleButton()
    {
        color = button.colors.normalColor;
        color.a = 1;

        button.interactable = false;
    }

    public void AllowButton()
    {
        color = button.colors.normalColor;
        color.a = 1;

        button.interactable = true;
    }

}
