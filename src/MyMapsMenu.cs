/*
 * Pages through the player's own levels, 21 per page, numbered after the built-in levels, and
 * creates, renames and deletes them. On WebGL a level is a storage entry keyed by its number whose
 * first line is its name; elsewhere it is a file "name_level N.txt" in a MyLevels folder. The
 * WebGL listing rebuilds names in that form, so both paths parse alike. Each constructed
 * MyLevelButton instantiates a prefab, adds a copy of itself as a click-handling component and
 * keeps the object so it can destroy it. MyMapsMenu adds a "+" button on the last page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class MyLevelButton : LevelButtonClass
{
    /// <summary>
    /// The instantiated button object. It is set on both the constructed handle and the added
    /// component, so either one can delete or rename it.
    /// </summary>
    private GameObject Entity = null;

    private bool isAddNewButton = false;
    
    /// <summary>
    /// Static and reassigned on every construction; Rename uses it to reach the WebGL storage.
    /// </summary>
    private static MainMenu mainMenu; 

    public string Name { get; private set; }
    public string FileName { get; private set; } // for desktop build

    /// <summary>
    /// Builds the button for one level or for the "+" entry. The constructed object is the handle
    /// the menu keeps in its list, while the component added below receives the clicks.
    /// </summary>
    public MyLevelButton(GameObject entityPrefab, int SerialNumber, string fileName, GameObject parent, bool isAddNewButton)
    {
        mainMenu = GameObject.Find("Canvas").transform.Find("Main Menu").GetComponent<MainMenu>();
        
        // SerialNumber is global: numbers 1..MapMenu.maxButtonPerPage belong to the built-in
        // levels, and each of the player's pages holds 21. With MapMenu.maxButtonPerPage = 40 and
        // page 1, serial 64 gives 64 − 40 − 21 = 3, the 3rd slot.
        int levelnumber = SerialNumber - MapMenu.maxButtonPerPage - MyMapsMenu.page * MyMapsMenu.maxButtonPerPage;
        this.isAddNewButton = isAddNewButton;
       
        Vector3 newPosition;

        if (! isAddNewButton)
        {
            int i;
            // Searches back for the last underscore, so a name keeps any underscores of its own:
            // "my_map_level 45.txt" gives "my_map".
            for (i = fileName.Length - 1; 0 <= i; i--)
            {
                if (fileName[i] == '_')
                {
                    break;
                }
            }
            FileName = fileName;
            Name = fileName.Substring(0, i);
        } 
        
        else 
        {
            Name = "+";
        }
        
        newPosition = CalculatePosition(levelnumber);
        Entity = UnityEngine.GameObject.Instantiate(entityPrefab);
        Entity.name = string.Format("level_{0} {1}", Name, SerialNumber);
        Entity.transform.SetParent(parent.transform);
        Entity.transform.position = newPosition;
        // SetParent keeps the world transform by default, so the local scale is reset to 1 after
        // parenting; the size is fixed at 151.5 × 171.5.
        Entity.GetComponent<RectTransform>().sizeDelta = new Vector2(151.5f, 171.5f);
        Entity.transform.localScale = new Vector3(1, 1, 1);
        Entity.transform.Find("Text").GetComponent<TextMeshProUGUI>().text = Name;
        button = Entity.GetComponent<Button>();
        // The component gets the same state because the click listener runs on it, and its OnClick
        // works through its own transform.
        var script = Entity.AddComponent<MyLevelButton>();
        script.button = button;
        script.Entity = Entity;
        script.isAddNewButton = isAddNewButton;
        script.Name = Name;
        script.FileName = fileName;

        // The lambda captures script, so clicks go to the component and not to this constructed
        // handle.
        button.onClick.AddListener(() => script.OnClick());
    }

    public override void OnClick()
    {
        if (!isAddNewButton)
        {
            // The parent is the menu object passed to the constructor, which carries the
            // MyMapsMenu.
            transform.parent.GetComponent<MyMapsMenu>().ButtonMenuAppear(this);
        } else
        {
            transform.parent.GetComponent<MyMapsMenu>().NewMapMenuAppear();
        }    
    }


    /// <summary>
    /// Maps a 1-based page slot onto a grid of 7 columns spaced 24 apart, with rows 25 apart going
    /// down. Slot 3 is column 2, row 0, giving (-24, 35, 90); slot 8 starts row 1 at (-72, 10, 90).
    /// </summary>
    private Vector3 CalculatePosition(int numberInPage)
    {
        numberInPage--;
        
        int column = numberInPage % 7;
        int row = numberInPage / 7;

        return new Vector3(-72 + column * (24), 35 - row * 25, 90);

    }

    public void Delete()
    {
        if (Entity != null)
        {
            UnityEngine.GameObject.Destroy(Entity);
            Entity = null;
        }
    }

    /// <summary>
    /// Renames the level in storage and on screen, using buttonNumber as the level's number in both
    /// the file name and the storage key.
    /// </summary>
    public void Rename(string newName)
    {
        Name = newName;

        string oldFileName = FileName;
        FileName = string.Format("{0}_level {1}.txt", newName, buttonNumber);

        if (Application.platform == RuntimePlatform.WebGLPlayer)
        {
            // On WebGL only the first line, the name, is replaced; everything from the first line
            // break on is kept.
            string fileData = mainMenu.storage.LoadData(buttonNumber.ToString());
            int firstIndexOfLineBreak = fileData.IndexOf('\n');
            fileData = newName + fileData.Substring(firstIndexOfLineBreak);
            mainMenu.storage.SaveData(buttonNumber.ToString(), fileData);
        }

        else
        {
            // On desktop the file is moved to "newName_level N.txt", which still matches the
            // pattern GetAllFromFolder lists.
            System.IO.File.Move(System.IO.Path.Combine(MyMapsMenu.path, oldFileName),
            System.IO.Path.Combine(MyMapsMenu.path, FileName));
        }

        Entity.name = string.Format("level_{0} {1}", Name, buttonNumber);
        Entity.transform.Find("Text").GetComponent<TextMeshProUGUI>().text = Name;
    }
}

public class MyMapsMenu : Menu
{
    /// <summary>
    /// Zero-based index of the shown page of player levels; Appear resets it to 0.
    /// </summary>
    public static int page { get; private set; }
    private List<MyLevelButton> level_buttons;
    /// <summary>
    /// Fixed at 21, which fills the 7 × 3 grid of CalculatePosition.
    /// </summary>
    public static int maxButtonPerPage { get { return 21;} }

    private Vector3 prevButtonPos;
    private Vector3 nextButtonPos;
    private Vector3 buttonMenuPos;

    private Vector3 newMapMenuPos;
    private GameObject newMapMenu;

    public MyLevelButton AddNewButton { get;  private set;}


    /// <summary>
    /// Number of player levels found by the last listing; CreateNewMap derives the next level
    /// number from it.
    /// </summary>
    private int allLevelCount;
    /// <summary>
    /// Last page index, kept as a float from Mathf.Ceil. Comparing page to it with == works because
    /// it always holds a whole number.
    /// </summary>
    private float maxPage;

    private MyLevelButton selectedButton;


    public static string path { get; private set; } // for desktop build


    private Transform textInput;

    private static MainMenu mainMenu;

    void Start()
    {

        // Looked up first because the static GetAllFromFolder needs it on WebGL.
        mainMenu = GameObject.Find("Canvas").transform.Find("Main Menu").GetComponent<MainMenu>();

        transform.Find("Button_menu").GetComponent<SelectedLevelMenu>().Init();

        // The directory is created on every platform, though only the desktop path reads it.
        path = System.IO.Path.Combine(Application.persistentDataPath,
            "MyLevels");   // for desktop build only

        if (!System.IO.Directory.Exists(path))
        {
            System.IO.Directory.CreateDirectory(path);
        }

        base.Start();
        newMapMenu = transform.Find("NewMap_menu").gameObject;
        textInput = newMapMenu.transform.Find("Name_input");
        // Positions are saved before Appear or DisAppear can move the controls off screen.
        prevButtonPos = transform.Find("Previous").gameObject.transform.position;
        nextButtonPos = transform.Find("Next").gameObject.transform.position;
        newMapMenuPos = newMapMenu.gameObject.transform.position;

        level_buttons = new List<MyLevelButton>();
        
        // Only the menu matching actMenu shows itself at start; the others hide, which also clears
        // their level buttons.
        if(actMenu==Menus.mMaps)
        {Appear();}
        else
        {DisAppear();}
        
    }

    public override void Appear()
    {
        base.Appear();
        page = 0;
        LoadActLevels();
        PreviousDisAppear();
        ButtonMenuDisAppear();
        NewMapMenuDisAppear();
        // The "+" button takes a slot too, so Next shows only when levels + 1 exceed 21: 20 levels
        // fit on one page, but 21 need a second.
        if (allLevelCount + 1 <= maxButtonPerPage)
        {   
            NextDisAppear();
        } 
        else
        {
            NextAppear();
        }

        
    }


    public override void DisAppear()
    {
        DeleteActLevels();
        base.DisAppear();
    }

    public static IEnumerable<string> GetAllFromFolder()
    {
        if (Application.platform == RuntimePlatform.WebGLPlayer) //for WebGL build
        {
            // WebGL keys are read upward from one past the built-in levels and the scan stops at
            // the first empty entry, so stored numbers must stay contiguous.
            int index = MapMenu.maxButtonPerPage + 1;
            List<string> allLevelNames = new List<string>();
            while (!String.IsNullOrEmpty(mainMenu.storage.LoadData(index.ToString())))
            {
                string name = mainMenu.storage.LoadData(index.ToString()).Split('\n')[0];
                allLevelNames.Add($"{name}_level {index}.txt");
                index++;
            }
               
            return allLevelNames;
        
        } else
        {
            const string searchPattern = "*_level*.txt";
            // File order from GetFiles is not fixed, so callers look levels up by number or sort
            // them.
            return System.IO.Directory.GetFiles(path, searchPattern).Select(System.IO.Path.GetFileName);
        }
        
    }

    private void LoadActLevels()
    {
        var levelnames = GetAllFromFolder();
        allLevelCount = levelnames.Count();

        // Counts the "+" slot as well: 21 levels give ceil(22 / 21) − 1 = 1, meaning two pages,
        // while 20 levels give 0.
        maxPage = Mathf.Ceil((allLevelCount + 1) / (float)maxButtonPerPage) - 1;

        // Levels left for this page, capped at 21: 25 levels on page 1 give min(21, 4) = 4.
        int actButtonOnPage = Mathf.Min(maxButtonPerPage, levelnames.Count() - maxButtonPerPage * page);

        // Walks the global numbers that follow the built-in levels and earlier pages, matching
        // each file by its trailing "N.txt".
        for (int i = maxButtonPerPage * page + MapMenu.maxButtonPerPage + 1; 
            i < maxButtonPerPage * page + MapMenu.maxButtonPerPage + 1 + actButtonOnPage; i++)
        {
            var curfilename = levelnames.FirstOrDefault(x => x.Split(' ').Last() == $"{i}.txt");
            level_buttons.Add(new MyLevelButton(transform.Find("Level 0").gameObject, i, curfilename, this.gameObject, false));
        }
        // The "+" button appears only on the last page, in the slot after its last level: 25
        // levels on page 1 put it at slot 5.
        if (page == maxPage)
        {
           AddNewButton = new MyLevelButton(transform.Find("Level -1").gameObject, maxButtonPerPage * page + MapMenu.maxButtonPerPage + 1 + actButtonOnPage,
            "+", this.gameObject, true);

            level_buttons.Add(AddNewButton);
        }


        
    }

    /// <summary>
    /// Destroys the GameObjects and clears the list, so it holds only the shown page.
    /// </summary>
    private void DeleteActLevels()
    {
        foreach (var button in level_buttons)
        {
            button.Delete();
        }
        level_buttons.Clear();
    }

    public void NextClick()
    {
        // Previous shows because page is now at least 1; Next hides on reaching maxPage; then the
        // page is rebuilt.
        page++;
         
        PreviousAppear();
        if (page == maxPage)
        {
            NextDisAppear();  
        }

        DeleteActLevels();
        LoadActLevels();
    }

    public void PreviousClick()
    {
        page--;

        if (page == 0)
        {
            PreviousDisAppear();
        }
        NextAppear();

        DeleteActLevels();
        LoadActLevels();
    }

    private void NextAppear()
    {
        transform.Find("Next").gameObject.transform.position = nextButtonPos;
    }
    private void PreviousAppear()
    {
        transform.Find("Previous").gameObject.transform.position = prevButtonPos;
    }

    private void NextDisAppear()
    {
        transform.Find("Next").gameObject.transform.position = new Vector3(0, 1000, 0);
    }

    private void PreviousDisAppear()
    {
        transform.Find("Previous").gameObject.transform.position = new Vector3(0, 1000, 0);
    }


    /// <summary>
    /// Toggle failures on individual buttons are ignored, so one failing button cannot stop the
    /// rest from being disabled.
    /// </summary>
    private void ButtonsDisable()
    {
        Menu.ButtonToggle = true;
        foreach (var button in level_buttons)
        {
            try
            {
                button.ToggleButton();
            }
            catch { }
        }

        // Also resets every tagged button in the scene that Menu.Start gathered.
        foreach (var button in buttons)
        {
            button.ResetButtonState();
        }

    }

    private void ButtonsEnable()
    {
        // Only clears the shared flag; it does not touch the level buttons.
        Menu.ButtonToggle = false;
    }


    public void ButtonMenuDisAppear()
    {
        transform.Find("Button_menu").GetComponent<SelectedLevelMenu>().DisAppear();
        ButtonsEnable();
    }


    public void ButtonMenuAppear(MyLevelButton selectedButton)
    {
        transform.Find("Button_menu").GetComponent<SelectedLevelMenu>().Appear(selectedButton);
        // Buttons are blocked while the selected-level menu is open.
        ButtonsDisable();   
    }

    public void Delete(MyLevelButton buttonToDelete)
    {

        ButtonMenuDisAppear();
        // The listing is taken before deletion, so it still includes the deleted file. Its number
        // equals deletedButtonNumber, so the shift below skips it. It is sorted by number.
        var levelnames = GetAllFromFolder().OrderBy(x => Int32.Parse(x.Split(' ').Last().Replace(".txt", ""))).ToList();
        int deletedButtonNumber = buttonToDelete.buttonNumber;
        
        if (Application.platform == RuntimePlatform.WebGLPlayer) //for WebGL build
        {
            mainMenu.storage.DeleteData(buttonToDelete.buttonNumber.ToString());
        }

        else
        {
            System.IO.File.Delete(System.IO.Path.Combine(path, buttonToDelete.FileName));
        } 

        // Later levels are shifted down by one to keep the numbering contiguous, which the WebGL
        // listing depends on. The listing is in ascending number order, so each move goes to the
        // slot just vacated.
        foreach (var name in levelnames)
        {
            string[] parts = name.Split(' ');
            string numberPart = parts.Last();
            int number = Int32.Parse(numberPart.Substring(0, numberPart.Length - 4));

            // Deleting 43 with levels up to 45 moves 44 to 43, then 45 to 44; only the trailing
            // number of the name changes.
            if (number > deletedButtonNumber)
            {
                number--;
                parts[parts.Length - 1] = number.ToString() + ".txt";
                string newName = String.Join(' ', parts);

                if (Application.platform == RuntimePlatform.WebGLPlayer) //for WebGL build
                {
                    // WebGL copies the next key's data down and then removes that key, so the old
                    // last key ends up deleted.
                    mainMenu.storage.SaveData(number.ToString(), mainMenu.storage.LoadData((number + 1).ToString()));
                    mainMenu.storage.DeleteData((number + 1).ToString());
                }

                else
                {
                    //for desktop build
                    System.IO.File.Move(System.IO.Path.Combine(path, name), System.IO.Path.Combine(path, newName));
                }                
            }
        }

        // The current page is rebuilt from the new listing; page itself keeps its value.
        DeleteActLevels();
        LoadActLevels();
    }   

    public void NewMapMenuAppear()
    {
        newMapMenu.transform.position = newMapMenuPos;
        // SetAsLastSibling draws the dialog above the level buttons, which are added later as
        // children of this menu.
        newMapMenu.transform.SetAsLastSibling();
        ButtonsDisable();
        textInput.GetComponent<TMP_InputField>().text = "";
        // Selecting the input focuses it, so typing can start at once.
        EventSystem.current.SetSelectedGameObject(textInput.gameObject);

    }

    public void NewMapMenuDisAppear()
    {
        newMapMenu.transform.position = new Vector3(0, 1000, 0);
        ButtonsEnable();
    }
    
    public void CreateNewMapEnter()
    {
        // Reacts only on a frame in which Return or keypad Enter went down; on any other call it
        // does nothing.
        if(UnityEngine.Input.GetKeyDown(KeyCode.Return)||UnityEngine.Input.GetKeyDown(KeyCode.KeypadEnter))
        {
            CreateNewMap();
        }
    }


    public void CreateNewMap()
    {
        NewMapMenuDisAppear();

        string LevelName = textInput.GetComponent<TMP_InputField>().text;
        // New levels take the next number after the existing ones: with MapMenu.maxButtonPerPage
        // at 40 and 3 levels, the new level gets 44.
        int levelNumber = MapMenu.maxButtonPerPage + allLevelCount + 1;
        string fileName = string.Format("{0}_level {1}.txt", LevelName, levelNumber);

        ButtonToggle = false;
        // LoadingIconAppear disables this menu's buttons during the scene switch. The load is not
        // awaited, so SetEmptyLevel runs before it completes.
        LoadingIconAppear();
        SceneManager.LoadSceneAsync("Game");
        CarManager.SetEmptyLevel(fileName, LevelName, levelNumber);

    }
}
