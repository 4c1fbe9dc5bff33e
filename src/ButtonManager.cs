/*
 * Connects UI buttons to the scene's CarManager and holds static helpers that rewrite the move
 * counters, the level name and the optimal-move text, and that swap between the play and build
 * button panels. Start records the panels' on-screen positions in static fields, so the Load
 * methods rely on Start having run before they move a panel back. Panels and buttons are hidden by
 * moving them to y 3000 rather than deactivating them, and every helper looks its objects up by
 * name under Canvas on each call.
 */
using System.Data.Common;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.Events;
using System.Runtime.CompilerServices;
using static GameCar;
using static SolverCar;

public class ButtonManager : MonoBehaviour
{
    CarManager carManager;
    static Vector3 BuildButtonsPos;
    static Vector3 PlayButtonsPos;
    static Vector3 startBuildButtonPos;
    static Vector3 saveButtonPos;
    // Start is called before the first frame update
    void Start()
    {
        carManager = GameObject.Find("Cars").GetComponent<CarManager>();
        PlayButtonsPos = GameObject.Find("Canvas").transform.Find("PlayButtons").transform.position;
        BuildButtonsPos = GameObject.Find("Canvas").transform.Find("BuildButtons").transform.position;
        startBuildButtonPos = GameObject.Find("Canvas").transform.Find("PlayButtons").transform.Find("Build").transform.position;
    }

    // Update is called once per frame
    void Update()
    {
        
    }

    public void Exit()
    {
        CarManager.Exit(false);
    }

    public void Help()
    {
        carManager.Solve(AutoSolver.WhereFrom.basic);
    }

    public void Restart() 
    {
        // Restart is ignored while either generator is still producing a level; Regenerate calls
        // through unconditionally.
        if(!carManager.desktopGenerator.isDuringGeneration && !carManager.webGenerator.isDuringGeneration) 
        {
            carManager.Restart(false); 
        }
        
    }
    public void Regenerate() 
    {
        carManager.Restart(true);
    }

    public void Undo() 
    {
        carManager.Undo();
    }
    public void Redo()
    {
        carManager.Redo();    
    }

    /// <summary>
    /// Shows actStepNumberInQue plus one, or plus two when isFinal is set; for example, index 4
    /// displays 5 normally and 6 with isFinal.
    /// </summary>
    public static void PlayerStepTextRefresh(bool isFinal = false) 
    {
        if(isFinal) 
        {
            (GameObject.Find("Canvas").transform.Find("PlayButtons").transform.Find("YourStepText").transform.Find("Text").GetComponent<TextMeshProUGUI>()).text = $"Your moves:\n{CarManager.actStepNumberInQue+2}";  
        } else 
        {
            (GameObject.Find("Canvas").transform.Find("PlayButtons").transform.Find("YourStepText").transform.Find("Text").GetComponent<TextMeshProUGUI>()).text = $"Your moves:\n{CarManager.actStepNumberInQue+1}";
        }
        
    }

    public static void LevelNameTextRefresh(string name) 
    {
        (GameObject.Find("Canvas").transform.Find("LevelName").transform.Find("Text").GetComponent<TextMeshProUGUI>()).text = name;
    }

    public static void OptStepTextRefresh(string moves) 
    {
        (GameObject.Find("Canvas").transform.Find("PlayButtons").transform.Find("OptStepText").transform.Find("Text").GetComponent<TextMeshProUGUI>()).text = "Optimal moves:\n" + moves;
        if (CarManager.IsBuildMode) 
        {
            // In build mode the optimal move count also feeds BuilderManager, so moves must be an
            // integer string or int.Parse throws FormatException.
            BuilderManager.stepNumber = int.Parse(moves);
        }
    }

    public static void LoadPlayButtons()
    {
        GameObject.Find("Canvas").transform.Find("BuildButtons").transform.position = new Vector3(0,3000,0);
        GameObject.Find("Canvas").transform.Find("PlayButtons").transform.position = PlayButtonsPos;  
        // Hides Build unless the level is the player's own, and hides Regenerate and Save unless
        // the level was generated.
        if (!CarManager.isMyLevel)
        {
            GameObject.Find("Canvas").transform.Find("PlayButtons").transform.Find("Build").transform.position = new Vector3(0, 3000, 0);
        }
        if (!CarManager.isGenerated) 
        {
            GameObject.Find("Canvas").transform.Find("PlayButtons").transform.Find("Regenerate").transform.position = new Vector3(0, 3000, 0);
            GameObject.Find("Canvas").transform.Find("PlayButtons").transform.Find("Save").transform.position = new Vector3(0, 3000, 0);
        }
    }

    public static void LoadBuildButtons()
    {
        GameObject.Find("Canvas").transform.Find("PlayButtons").transform.position = new Vector3(0, 3000, 0);
        GameObject.Find("Canvas").transform.Find("BuildButtons").transform.position = BuildButtonsPos;
    }
}
