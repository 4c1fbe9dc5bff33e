/*
 * Drives a button's hover behaviour. Entering makes the button highlighted and interactable unless
 * Menu.ButtonToggle is set, and leaving restores its normal colour and disables it, so clicks
 * register only while the pointer is over it. The Button comes from Initialize or, with
 * isAutoInit, from the same object in Start; with none set, both calls do nothing.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class ButtonClass : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public bool isAutoInit;
    protected Button button;
    // Start is called before the first frame update
    void Start()
    {
        if (isAutoInit)
        {
            button = gameObject.GetComponent<Button>();
        }
    }

    public virtual void Initialize(Button inputButton)
    {
        button = inputButton;
    }

    public virtual void OnPointerExit(PointerEventData eventData)
    {
        ResetButtonState();
    }
    public void ResetButtonState()
    {
        if (button != null)
        {
            button.image.color = button.colors.normalColor;
            button.interactable = false;
        }
    }

    public virtual void OnPointerEnter(PointerEventData eventData)
    {
        if (!Menu.ButtonToggle)
        {
            SetClickable();
        }
    }
    public void SetClickable()
    {
        if (button != null)
        {
            button.image.color = button.colors.highlightedColor;
            button.interactable = true;
        }
    }

}
