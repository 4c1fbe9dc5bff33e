/*
 * A sliding-car puzzle editor and auto-solver: the solver searches car layouts for a sequence of
 * moves that brings the target car to the goal, and the build-mode manager calls it before saving,
 * playing or exiting. AutoSolver takes the cars as SolverCar copies and runs a best-first search
 * either in one call (Solve) or as a coroutine that yields periodically (SolveWeb). When the
 * search ends, the solver reports the move count back to BuilderManager or a map generator, or
 * starts replaying the moves in play mode. BuilderManager keeps static editor state: a ghost car
 * for placement, an undo/redo list of car snapshots, and isChecked/isSaved flags that decide
 * whether Save, Play and Exit can go ahead directly or must run the solver first. DropdownSample
 * is a standalone UI sample.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using Button = UnityEngine.UI.Button;
using static VisibleCar;
using UnityEngine.UI;
using System.Collections;

/// <summary>
/// Shows the selected indices of two TMP dropdowns in a text field when a button is pressed.
/// </summary>
public class DropdownSample : MonoBehaviour
{
    [SerializeField] TextMeshProUGUI text;

    [SerializeField] TMP_Dropdown dropdownWithoutPlaceholder;

    [SerializeField] TMP_Dropdown dropdownWithPlaceholder;

    public void OnButtonClick()
    {
        // Only the dropdown with a placeholder is checked, because its value is -1 while nothing
        // is selected; the other dropdown's value is printed as it is.
        text.text = dropdownWithPlaceholder.value > -1
            ? "Selected values:\n" + dropdownWithoutPlaceholder.value + " - " + dropdownWithPlaceholder.value
            : "Error: Please make a selection";
    }
}

/// <summary>
/// Solves the current layout by best-first search over car positions, shows a rotating loading
/// indicator while it works, and sends the result to the caller chosen by WhereFrom.
/// </summary>
public class AutoSolver : MonoBehaviour
{
    public enum WhereFrom
    {
        basic,
        saver,
        playStarter,
        exitSaver,
        mapGenerator
    }
    List<int[]> states; //список ненорм полей
    List<SolverCar> cars; //список машинок
    /// <summary>
    /// Moves of the found solution, kept after the first history entry is dropped; Step consumes
    /// them from the front.
    /// </summary>
    List<Step> solveSteps;
    /// <summary>
    /// Set by the search loop and read afterwards to choose between the playable and unplayable
    /// branches; Solve and SolveWeb both reset winned at the start.
    /// </summary>
    State winState = null; //выигрышное состояние
    bool winned = false;
    GameObject loadingObject;
    /// <summary>
    /// True only between LoadingStart and LoadingEnd.
    /// </summary>
    public bool inProcess { get; private set; }
    public bool isSolverStep;

    CarManager carManager;

    public AutoSolver(List<SolverCar> cars, CarManager carManager)
    {
        this.cars = cars;
        this.isSolverStep = false;
        this.carManager = carManager;
    }

    public void Refresh(List<SolverCar> cars)
    {
        this.cars = cars;
    }

    /// <summary>
    /// LoadingStart, LoadingEnd and Animate all use loadingObject, so Init must run before any of
    /// them.
    /// </summary>
    public void Init(ref GameObject loadingObject)
    {
        this.loadingObject = loadingObject;
        this.inProcess = false;
        this.isSolverStep = false;
    }

    /// <summary>
    /// Replays one solution move on the live game cars. While more than one entry remains, it
    /// applies the front entry and removes it. The last entry is not replayed as is: the target car
    /// is clicked and driven to the first goal field instead.
    /// </summary>
    public void Step()
    {
        if (solveSteps.Count > 1)
        {
            // The live car is found by matching the recorded car's field coordinates and
            // orientation, so the recorded position must match a car's current position or
            // FirstOrDefault returns null.
            CarManager.cars.FirstOrDefault(x => x.field_x == solveSteps[0].car.field_x && x.field_y == solveSteps[0].car.field_y
                        && x.isHorizontal == solveSteps[0].car.isHorizontal)
                .SolverClick(CarManager.cars);
            GameCar.GlobalMove(solveSteps[0].step_from.field_x, solveSteps[0].step_from.field_y);
            solveSteps.RemoveAt(0);
        }
        else
        {
            GameCar.targetCar.SolverClick(CarManager.cars);
            GameCar.GlobalMove(FieldManager.GoalFields[0].field_x, FieldManager.GoalFields[0].field_y, true);
        }
    }

    /// <summary>
    /// Moves the indicator to screen centre and registers a timer named LoadAnimation that calls
    /// Animate every 0.1 s. It also marks a process as running, which blocks editor input.
    /// </summary>
    public void LoadingStart()
    {
        loadingObject.transform.position = new Vector3(960, 540, 100);
        TimerManager.active.AddTimer(0.1f, () => Animate(), true, "LoadAnimation");
        inProcess = true;
        FieldManager.isThereAnyProcess = true;
    }

    public void LoadingEnd()
    {
        // Parks the indicator far off screen. Any exception from removing the timer is ignored, so
        // calling LoadingEnd without a running animation does not throw.
        loadingObject.transform.position = new Vector3(15000, 15000, 0);
        try
        {
            TimerManager.active.RemoveTimer("LoadAnimation");
        }
        catch { }
        inProcess = false;
    }

    /// <summary>
    /// Synchronous solver. The loading indicator and resetting of hover and click state are skipped
    /// for the map generator, which runs without UI. Without a target car no search runs and winned
    /// stays false, so the unplayable branch is taken.
    /// </summary>
    public void Solve(WhereFrom whereFrom = WhereFrom.basic)
    {
        winned = false;
        if (whereFrom != WhereFrom.mapGenerator)
        {
            FieldManager.ResetAllClickAndHover();
        }
        if (GameCar.targetCar != null)
        {
            if (whereFrom != WhereFrom.mapGenerator)
            {
                LoadingStart();
            }
            // The queue is ordered by each state's Estimate. allStates maps each car layout seen
            // so far to the state that reached it, so a layout is expanded only through its queue
            // entry.
            var remainingStates = new PriorityQueue<State, int>();
            var init = new State(cars, 0, new List<Step>(8), default(Step)); //инициализация начального состояния
            var allStates = new Dictionary<CarListState, State>();
            var nextStates = new List<State>();

            remainingStates.Enqueue(init, init.Estimate);
            allStates.Add(init.cars, init);
            do
            {
                init = remainingStates.Dequeue();
                // The goal test runs on the dequeued state, but that state's successors are still
                // generated in this pass; the loop condition ends the search afterwards.
                if (init.isWinned()) //есть выигрышный ход
                {
                    winState = init;
                    winned = true;
                }
                nextStates = init.ShowActualStates(); //отображение возможных ходов
                for (int i = 0; i < nextStates.Count; ++i)
                {
                    State equivalent;
                    if (!allStates.TryGetValue(nextStates[i].cars, out equivalent))
                    {
                        //если состояние новое то просто добавляем его
                        allStates.Add(nextStates[i].cars, nextStates[i]);
                        remainingStates.Enqueue(nextStates[i], nextStates[i].Estimate);
                    }
                    else //если уже есть такое же, то проверяем длину пути к нему и у кого короче то его и добавляем в очередь
                    {
                        // A repeated layout replaces its queued entry only when the new path to it
                        // has fewer steps; equal or longer paths are dropped.
                        if (nextStates[i].stepHistory.Count < equivalent.stepHistory.Count)
                        {
                            
                                remainingStates.ReplaceOrEnqueue(equivalent, nextStates[i], nextStates[i].Estimate);
                            
                        }
                    }
                }
            } while (remainingStates.Count != 0 && !winned && !CarManager.killTasks); //останавливаемся если кончились состояния или нашли решение
            if (whereFrom != WhereFrom.mapGenerator)
            {
                LoadingEnd();
            }
        }
        // Build mode reports to the editor. In play mode, only basic starts the replay and only
        // mapGenerator reports to the desktop generator; saver, playStarter and exitSaver do
        // nothing here.
        if (winned)
        {
            if (CarManager.IsBuildMode)
            {
                FieldManager.isThereAnyProcess = false;
                // stepHistory starts with an entry for the initial state, so the number of moves
                // is Count - 1; for example a history of 5 entries means 4 moves.
                BuilderManager.PlayableWindow(winState.stepHistory.Count - 1, whereFrom);
            }
            else
            {
                if (whereFrom == WhereFrom.basic)
                {
                    // solveSteps refers to the same list as winState.stepHistory, so RemoveAt(0)
                    // also removes the initial entry from winState's history.
                    solveSteps = winState.stepHistory; //тут храним ходы
                    solveSteps.RemoveAt(0);
                    isSolverStep = true;
                    this.Step();
                }
                else if (whereFrom == WhereFrom.mapGenerator)
                {
                    // Passes the move count and the last car in the list to the generator.
                    carManager.desktopGenerator.TryPutFromGeneratorEnd(winState.stepHistory.Count-1, cars.Last());
                }
            }
        }
        else
        {
            if (CarManager.IsBuildMode)
            {
                BuilderManager.UnPlayableWindow(whereFrom);
                FieldManager.isThereAnyProcess = false;
            }
            else if (whereFrom == WhereFrom.mapGenerator)
            {
                // -1 tells the generator that no solution was found.
                carManager.desktopGenerator.TryPutFromGeneratorEnd(-1, cars.Last());
            }
        }
    }

    /// <summary>
    /// Coroutine version of Solve with the same search and result handling, reporting to the web
    /// generator instead of the desktop one. It must be started with StartCoroutine. Because the
    /// search lives in the coroutine's locals, it resumes where it stopped after each yield.
    /// </summary>
    public IEnumerator SolveWeb(WhereFrom whereFrom = WhereFrom.basic)
    {
        winned = false;
        if (whereFrom != WhereFrom.mapGenerator)
        {
            FieldManager.ResetAllClickAndHover();
        }
        if (GameCar.targetCar != null)
        {
            if (whereFrom != WhereFrom.mapGenerator)
            {
                LoadingStart();
            }
            
            var remainingStates = new PriorityQueue<State, int>();
            var init = new State(cars, 0, new List<Step>(8), default(Step)); //инициализация начального состояния
            var allStates = new Dictionary<CarListState, State>();
            var nextStates = new List<State>();

            remainingStates.Enqueue(init, init.Estimate);
            allStates.Add(init.cars, init);
            State equivalent;
            int counter = 0;
            do
            {
                init = remainingStates.Dequeue();
                if (init.isWinned()) //есть выигрышный ход
                {
                    winState = init;
                    winned = true;
                }
                nextStates = init.ShowActualStates(); //отображение возможных ходов
                for (int i = 0; i < nextStates.Count; ++i)
                {
                    
                    if (!allStates.TryGetValue(nextStates[i].cars, out equivalent))
                    {

                        //если состояние новое то просто добавляем его
                        allStates.Add(nextStates[i].cars, nextStates[i]);
                        remainingStates.Enqueue(nextStates[i], nextStates[i].Estimate);
                    }
                    else //если уже есть такое же, то проверяем длину пути к нему и у кого короче то его и добавляем в очередь
                    {
                        if (nextStates[i].stepHistory.Count < equivalent.stepHistory.Count)
                        {

                            remainingStates.ReplaceOrEnqueue(equivalent, nextStates[i], nextStates[i].Estimate);

                        }
                    }
                }
                ++counter;
                // Every 30 expanded states it yields once, so the search is spread over several
                // frames.
                if (counter == 30) //чтобы окно не крашилось во время решения
                {
                    yield return null;
                    counter = 0;
                }
            } while (remainingStates.Count != 0 && !winned && !CarManager.killTasks); //останавливаемся если кончились состояния или нашли решение
            if (whereFrom != WhereFrom.mapGenerator)
            {
                LoadingEnd();
            }
        }
        if (winned)
        {
            if (CarManager.IsBuildMode)
            {
                FieldManager.isThereAnyProcess = false;
                BuilderManager.PlayableWindow(winState.stepHistory.Count - 1, whereFrom);
            }
            else
            {
                if (whereFrom == WhereFrom.basic)
                {
                    solveSteps = winState.stepHistory; //тут храним ходы
                    solveSteps.RemoveAt(0);
                    isSolverStep = true;
                    this.Step();
                }
                else if (whereFrom == WhereFrom.mapGenerator)
                {
                    carManager.webGenerator.TryPutFromGeneratorEnd(winState.stepHistory.Count - 1, cars.Last());
                }
            }
        }
        else
        {
            if (CarManager.IsBuildMode)
            {
                BuilderManager.UnPlayableWindow(whereFrom);
                FieldManager.isThereAnyProcess = false;
            }
            else if (whereFrom == WhereFrom.mapGenerator)
            {
                carManager.webGenerator.TryPutFromGeneratorEnd(-1, cars.Last());
            }
        }
    }

    /// <summary>
    /// Builds solver copies of the game cars, keeping their order, positions, size, target flag and
    /// orientation.
    /// </summary>
    public static List<SolverCar> GameToSolverCar(List<GameCar> gameCars)
    {
        List<SolverCar> solverCars = new List<SolverCar>();
        foreach (var car in gameCars)
        {
            solverCars.Add(new SolverCar(car.field_x, car.field_y, car.size, car.isTarget, car.isHorizontal));
        }
        return solverCars;
    }

    /// <summary>
    /// Called by the LoadAnimation timer; each tick turns the indicator 45 degrees clockwise around
    /// the view axis.
    /// </summary>
    void Animate()
    {
        loadingObject.transform.Rotate(0f, 0f, -45f);
    }
}

/// <summary>
/// Editor button that selects a car prefab for placement.
/// </summary>
public class BuilderCarButtonScript : ButtonClass
{
    [SerializeField]
    private GameObject carPrefab;

    // Start is called before the first frame update
    void Start()
    {
        button = gameObject.GetComponent<Button>();
    }

    /// <summary>
    /// Ignored while a solve or menu is in progress.
    /// </summary>
    public void OnClick()
    {
        if (!FieldManager.isThereAnyProcess)
        {
            BuilderManager.ClickCarButton(carPrefab);
        }
    }

}

/// <summary>
/// Static controller for build mode. It places cars through a ghost car, keeps the undo/redo
/// history and menus, and routes Save, Play and Exit through the solver when the level has not been
/// checked yet.
/// </summary>
public class BuilderManager : MonoBehaviour
{
    /// <summary>
    /// The car currently being placed; null until a car button or a placed car is clicked.
    /// </summary>
    static BuilderGhostCar buildGhostCar;

    /// <summary>
    /// False when the ghost came from a car button, true when it came from picking up an existing
    /// car.
    /// </summary>
    public static bool deleteFromOtherCar {get; set;}

    static GameObject arrows;
    static Vector3 arrowsPos;

    static CarManager carManager;

    static Vector3 exitMenuPos;
    static GameObject exitMenu;
    static Vector3 uploadMenuPos;
    static GameObject uploadMenu;

    /// <summary>
    /// Index in takenStates of the snapshot that matches the board; Undo and Redo move it, and
    /// ChangeState cuts everything after it.
    /// </summary>
    public static int actStepNumberInQue;
    public static List<List<GameCar>> takenStates { get; set; }
    /// <summary>
    /// isChecked means the solver has accepted the current layout; isSaved means that layout is
    /// saved. Any edit clears both.
    /// </summary>
    static bool isChecked;
    static bool isSaved;
    public static int stepNumber {get; set;}

    /// <summary>
    /// Must run before the other static members are used, because it finds the CarManager and menu
    /// objects and stores their positions for the show and hide methods.
    /// </summary>
    public static void Start()
    {
        actStepNumberInQue = 0;
        takenStates = new List<List<GameCar>>();

        carManager = GameObject.Find("Cars").GetComponent<CarManager>();
        // A loaded, non-empty level counts as already checked and saved, so Save, Play and Exit do
        // not run the solver again until it is edited.
        if (CarManager.isEmpty)
        {
            isChecked = false;
            isSaved = false;
        }
        else
        {
            isChecked = true;
            isSaved = true;
        }

        arrows = GameObject.Find("Canvas").transform.Find("BuildButtons").transform.Find("Arrows").gameObject;
        arrowsPos = arrows.transform.position;

        exitMenu = GameObject.Find("Canvas").transform.Find("BuildButtons").transform.Find("ExitMenu").gameObject;
        exitMenuPos = exitMenu.transform.position;
        uploadMenu = GameObject.Find("Canvas").transform.Find("BuildButtons").transform.Find("AskUploadMenu").gameObject;
        uploadMenuPos = uploadMenu.transform.position;

        // Menus and arrows are hidden by moving them off screen, not by deactivating them.
        arrowsDisAppear();
        ExitMenuDisAppear();
        UploadMenuDisAppear();
        ButtonManager.LoadBuildButtons();

        takenStates.Clear();
        // Index 0 of the history holds the layout as loaded.
        takenStates.Add(CarManager.cars.Cast<GameCar>().ToList());
    }


    private static void arrowsAppear()
    {
        arrows.transform.position = arrowsPos;
    }

    private static void arrowsDisAppear()
    {
        arrows.transform.position = new Vector3(0, 3000, 0);
    }

    /// <summary>
    /// Replaces any previous ghost with a new one for the prefab and shows the direction arrows.
    /// </summary>
    public static void ClickCarButton(GameObject carPrefab)
    {
        deleteFromOtherCar = false;
        buildGhostCar?.Delete();
        buildGhostCar = new BuilderGhostCar(carPrefab);
        arrowsAppear();
    }

    public static void GhostCarReset()
    {
        buildGhostCar?.Delete();
        arrowsDisAppear();
    }

    public static void MainCycle()
    {
        buildGhostCar?.MainCycle();
    }

    public void RightArrowClick()
    {
        buildGhostCar.ChangeDirection(Directions.Right);
    }
    public void LeftArrowClick()
    {
        buildGhostCar.ChangeDirection(Directions.Left);
    }
    public void UpArrowClick()
    {
        buildGhostCar.ChangeDirection(Directions.Up);
    }
    public void DownArrowClick()
    {
        buildGhostCar.ChangeDirection(Directions.Down);
    }
    public static void FieldHover(Field field)
    {
        buildGhostCar.FieldHover(field);
    }
    public static void FieldHoverDelete()
    {
        buildGhostCar.FieldHoverDelete();
    }
    public static void FieldClick(Field field)
    {
        buildGhostCar.FieldClick(field);
    }

    /// <summary>
    /// Marks the layout as changed. After a real edit it drops the redo tail and appends a
    /// snapshot. Example: with 5 snapshots and the cursor at 2, the loop removes index 3 twice, the
    /// cursor becomes 3 and the new snapshot is stored at index 3.
    /// </summary>
    public static void ChangeState(bool isUndoOrRedo = false)
    {
        isChecked = false;
        isSaved = false;
        if (!isUndoOrRedo)
        {
            for (int i = takenStates.Count, j = actStepNumberInQue + 1; j < i; ++j)
            {
                takenStates.RemoveAt(actStepNumberInQue + 1);
            }
            actStepNumberInQue++;
            takenStates.Add(CarManager.cars.Cast<GameCar>().ToList());
        }

    }

    /// <summary>
    /// Picks up a placed car to move it. Its direction is read before the car is deleted, so the
    /// new ghost can face the same way.
    /// </summary>
    public static void CarClick(GameCar car)
    {
        
        deleteFromOtherCar = true;
        VisibleCar.Directions dir = car.direction;
        buildGhostCar?.Delete();
        buildGhostCar = new BuilderGhostCar(car.CarType);

        if (car.isTarget)
        {
            car.TargetCarDelete();
        }
        arrowsAppear();
        carManager.DeleteCar(car);
        buildGhostCar.ChangeDirection(dir);
    }

    private static void AllButtonsDisable()
    {
        foreach (Transform child in GameObject.Find("Canvas").transform.Find("BuildButtons").transform.Find("Feature buttons").transform)
        {
            child.GetComponent<Button>().interactable = false;
        }
        foreach (Transform child in GameObject.Find("Canvas").transform.Find("BuildButtons").transform.Find("Car buttons").transform)
        {
            child.GetComponent<Button>().interactable = false;
        }
    }

    /// <summary>
    /// Re-enables only the feature buttons; the car buttons disabled by AllButtonsDisable are not
    /// turned back on here.
    /// </summary>
    private static void AllButtonsEnable()
    {
        foreach (Transform child in GameObject.Find("Canvas").transform.Find("BuildButtons").transform.Find("Feature buttons").transform)
        {
            child.GetComponent<Button>().interactable = true;
        }
    }

    //////////////////////////////Кнопки//////////////////////////////////
    public static void ExitMenuAppear()
    {
        // Showing a menu blocks field input through isThereAnyProcess, drops the ghost car and
        // makes the fields non-clickable.
        exitMenu.transform.position = exitMenuPos;
        FieldManager.isThereAnyProcess = true;
        Menu.ButtonToggle = true;
        AllButtonsDisable();
        GhostCarReset();
        FieldManager.RemoveAllFieldClickable();
    }

    public static void ExitMenuDisAppear()
    {
        exitMenu.transform.position = new Vector3(0, 3000, 0);
        FieldManager.isThereAnyProcess = false;
        Menu.ButtonToggle = false;
        AllButtonsEnable();
    }

    public static void UploadMenuAppear()
    {
        uploadMenu.transform.position = uploadMenuPos;
        FieldManager.isThereAnyProcess = true;
        Menu.ButtonToggle = true;
        AllButtonsDisable();
        GhostCarReset();
        FieldManager.RemoveAllFieldClickable();
    }

    public static void UploadMenuDisAppear()
    {
        uploadMenu.transform.position = new Vector3(0, 3000, 0);
        FieldManager.isThereAnyProcess = false;
        Menu.ButtonToggle = false;
        AllButtonsEnable();
    }

    ///////////////////////////Алгоритм Решения//////////////////////

    static void StandardPlayableWindow(int stepCount)
    {
        // Shown after a basic check succeeds; marks the layout checked.
        isChecked = true;
        carManager.OkMenuAppear();
        carManager.okMenu.transform.Find("Text").GetComponent<TextMeshProUGUI>().text = $"The level can be completed in {stepCount} moves";
        carManager.okMenu.transform.Find("Text").GetComponent<TextMeshProUGUI>().color = Color.green;
    }

    /// <summary>
    /// Solver callback for a solvable layout. It stores the move count, then either reports it,
    /// saves, saves and starts play, or saves and exits, depending on which action started the
    /// solve. mapGenerator has no case and only stores the count.
    /// </summary>
    public static void PlayableWindow(int stepCount, AutoSolver.WhereFrom whereFrom = AutoSolver.WhereFrom.basic)
    {
        stepNumber = stepCount;
        switch (whereFrom)
        {
            case (AutoSolver.WhereFrom.basic):
                {
                    StandardPlayableWindow(stepCount);
                    break;
                }
            case (AutoSolver.WhereFrom.saver):
                {
                    CheckedSave();
                    break;
                }
            case (AutoSolver.WhereFrom.playStarter):
                {
                    isSaved = true;
                    carManager.Save(stepNumber);
                    StartPlay();
                    break;
                }
            case (AutoSolver.WhereFrom.exitSaver):
                {
                    carManager.Save(stepNumber);
                    CarManager.Exit(false);
                    break;
                }
        }
    }
    /// <summary>
    /// Solver callback for an unsolvable layout. It sets stepNumber to -1 and shows a red message
    /// chosen by the action that started the solve.
    /// </summary>
    public static void UnPlayableWindow(AutoSolver.WhereFrom whereFrom = AutoSolver.WhereFrom.basic)
    {
        stepNumber = -1;
        carManager.OkMenuAppear();
        carManager.okMenu.transform.Find("Text").GetComponent<TextMeshProUGUI>().color = Color.red;
        switch (whereFrom)
        {
            case (AutoSolver.WhereFrom.saver):
                {
                    carManager.okMenu.transform.Find("Text").GetComponent<TextMeshProUGUI>().text = $"You cannot save the level because it is not playable";
                    break;
                }
            case (AutoSolver.WhereFrom.playStarter):
                {
                    carManager.okMenu.transform.Find("Text").GetComponent<TextMeshProUGUI>().text = $"The level is not playable";
                    break;
                }
            case (AutoSolver.WhereFrom.basic):
                {
                    carManager.okMenu.transform.Find("Text").GetComponent<TextMeshProUGUI>().text = $"The level cannot be completed";
                    break;
                }
            case (AutoSolver.WhereFrom.exitSaver):
                {
                    // The exit menu is closed first, which re-enables feature buttons and clears
                    // the process flag; then every button is disabled again while the message is
                    // shown.
                    ExitMenuDisAppear();
                    AllButtonsDisable();
                    carManager.okMenu.transform.Find("Text").GetComponent<TextMeshProUGUI>().text = $"You cannot save the level because it is not playable";
                    break;
                }
        }
    }

    ////////////////////////////Кнопки Undo,Redo///////////////////////////


    public static void Undo()
    {
        // Both Undo and Redo are ignored during a solve or open menu and are limited to the
        // history bounds.
        if (!FieldManager.isThereAnyProcess && actStepNumberInQue > 0)
        {
            actStepNumberInQue--;
            List<GameCar> state = takenStates[actStepNumberInQue];
            carManager.LoadState(state);
            // Passing true marks the layout unchecked and unsaved without changing the history.
            ChangeState(true);
        }
    }

    public static void Redo()
    {
        if (!FieldManager.isThereAnyProcess && actStepNumberInQue < takenStates.Count - 1)
        {
            actStepNumberInQue++;
            List<GameCar> state = takenStates[actStepNumberInQue];
            carManager.LoadState(state);
            ChangeState(true);
        }
    }

    ////////////////////////Кнопки Save,Play///////////////////////////

    public static void SaveClick()
    {
        // A checked layout is saved at once; otherwise the solver runs and PlayableWindow or
        // UnPlayableWindow continues with the saver case.
        if (isChecked)
        {
            CheckedSave();
        }
        else
        {
            carManager.Solve(AutoSolver.WhereFrom.saver);
        }
    }

    /// <summary>
    /// Offers an upload prompt only for levels that are not server levels.
    /// </summary>
    public static void CheckedSave()
    {
        carManager.Save(stepNumber);
        isSaved = true;
        if (!CarManager.isServerLevel)
        {
            UploadMenuAppear();
        }
    }

    public void UploadYes()
    {
        carManager.Save(stepNumber, true);
    }

    public void UploadNo()
    {
        UploadMenuDisAppear();
        carManager.SaveSuccessWindow();
    }

    /// <summary>
    /// Goes straight to play if saved, saves first if only checked, and otherwise runs the solver
    /// with the playStarter case.
    /// </summary>
    public static void PlayClick()
    {
        if (isSaved)
        {
            StartPlay();
        }
        else if (isChecked)
        {
            carManager.Save(stepNumber);
            StartPlay();
        }
        else
        {
            carManager.Solve(AutoSolver.WhereFrom.playStarter);
        }
    }

    /// <summary>
    /// Leaves build mode and clears the undo history, so returning to build mode starts a new
    /// history. The stored move count is shown as the optimal step count.
    /// </summary>
    private static void StartPlay()
    {
        CarManager.IsBuildMode = false;
        ButtonManager.LoadPlayButtons();
        GhostCarReset();
        FieldManager.RemoveAllFieldClickable();

        takenStates.Clear();
        ButtonManager.OptStepTextRefresh(stepNumber.ToString());
    }

    /// <summary>
    /// Looks up the CarManager again, because this can run before Start has set it.
    /// </summary>
    public static void StartBuild()
    {
        carManager = GameObject.Find("Cars").GetComponent<CarManager>();
        carManager.Restart();
        CarManager.IsBuildMode = true;
        ButtonManager.LoadBuildButtons();
        FieldManager.RemoveAllFieldClickable();
        CarManager.takenSteps.Clear();
    }

    /// <summary>
    /// Unsaved changes open the exit menu instead of leaving.
    /// </summary>
    public static void ExitClick()
    {
        if (isSaved)
        {
            CarManager.Exit(false);
        }
        else
        {
            ExitMenuAppear();
        }
    }

    /// <summary>
    /// An unchecked layout is solved first; the exitSaver case then saves and exits, or reports
    /// that the level cannot be saved.
    /// </summary>
    public static void SaveAndExitClick()
    {
        if (isChecked)
        {
            carManager.Save(stepNumber);
            CarManager.Exit(false);
        }
        else
        {
            carManager.Solve(AutoSolver.WhereFrom.exitSaver);
        }
    }
}
