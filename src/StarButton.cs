/*
 * One star in a rating row. Hovering asks CarManager to preview this star's number, clicking
 * submits it as the rating, and SetFilled and SetDark swap the sprite.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class StarButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public int Number { get; private set; }
    CarManager carManager;

    [SerializeField]
    public Sprite filledStar;  
    [SerializeField]
    public Sprite emptyStar;
    
    // Start is called before the first frame update
    void Start()
    {
        carManager = GameObject.Find("Cars").GetComponent<CarManager>();
        string objectName = gameObject.name;
        // The number is the last character of the object's name, so Star3 gives 3; a name not
        // ending in a digit makes int.Parse throw.
        char lastChar = objectName[objectName.Length - 1];
        Number = int.Parse(lastChar.ToString());
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        carManager.HoverStart(Number);  
    }
    public void OnPointerExit(PointerEventData eventData)
    {
    }

    public void SetFilled() 
    {
        GetComponent<Image>().sprite = filledStar;
    }

    public void SetDark()
    {
        GetComponent<Image>().sprite = emptyStar;
    }

    public async void Click()
    {
        carManager.Rate(Number);
    }
}
