/*
 * Level map menu: on Start it loads the saved level, then attaches and initializes a
 * GameLevelButton on every object tagged LevelButton. Hiding it settles any pending unlock and
 * clears all timers.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using TMPro;

class MapMenu: Menu
{
    private GameLevelButton[] level_buttons;

    public static int maxButtonPerPage { get { return 40; } }
    
    new protected virtual void Start()
    {
        base.Start();

        if (Menu.actMenu == Menus.level)
            this.Appear();
        else
            this.DisAppear();

        // Has to precede the loop below, because each Initialize compares its number with the
        // loaded actLevel.
        GameLevelButton.LevelSetFromFile();

        GameObject[] List = GameObject.FindGameObjectsWithTag("LevelButton");

        level_buttons = new GameLevelButton[List.Length];

        for (int i = 0; i < List.Length; i++)
        {
            level_buttons[i] = List[i].AddComponent<GameLevelButton>();
            level_buttons[i].Initialize(List[i].GetComponent<Button>());
        }

    }

    new public void StartPlay(int level)
    {
        SceneManager.LoadScene("Game");

        CarManager.SetBuiltInLevel(level);
    }

    /// <summary>
    /// Every current button is unlocked instantly before all timers are deleted, so a cut-off
    /// unlock chain still leaves the button open.
    /// </summary>
    public override void DisAppear()
    {
        if (level_buttons != null)
            foreach (GameLevelButton level in level_buttons)
                level.QuickUnLock();

        TimerManager.active.DeleteAll();
        base.DisAppear();
    }
}
