/*
 * Owns the board: it builds the 6x6 grid of Field cells plus a row of goal cells and runs each
 * frame's input dispatch. Update skips everything while the solver is working. Otherwise it
 * advances CarManager and BuilderManager, and when no process flag is set it raycasts the mouse to
 * route clicks and hovers to either cars or cells. After a car is clicked, CarClickStart waits
 * briefly, then CarClickEnd marks the cells that car can reach, using StepOptions over a
 * BarrierMap of occupied cells.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class FieldManager : MonoBehaviour
{
	private CarManager carManager;
    #region Members
    private static int fieldSize = 10;
    private static int mapSize = 6;
    /// <summary>
    /// Goal cells lie in row GoalFieldY at x = mapSize .. mapSize + goalFieldCount - 1, i.e. 6..15,
    /// just right of the grid.
    /// </summary>
    private static int goalFieldCount = 10;
    public static int GoalFieldY { get; private set; } = 2;
    /// <summary>
    /// Sized from mapSize when the class loads; the cells themselves are created in Start.
    /// </summary>
    public static Field[,] Fields { get; private set; } = new Field[mapSize, mapSize];
    public static Field[] GoalFields { get; private set; }
    public static int FieldSize
    {
        get
        {
            return FieldManager.fieldSize;
        }
    }
    public static int MapSize
    {
        get
        {
            return mapSize;
        }
    }
    public static int GoalFieldCount
    {
        get
        {
            return goalFieldCount;
        }
    }
    [SerializeField] GameObject entityPrefab;

    /// <summary>
    /// While true, Update does no click or hover handling. It is set during the post-click delay
    /// and cleared by CarClickEnd and by the generators.
    /// </summary>
    public static bool isThereAnyProcess = false;
    #endregion

    #region methods
    /// <summary>
    /// No bounds check: x and y must each lie in 0..MapSize-1.
    /// </summary>
    public static Field FindField(int x, int y)
    {
        return Fields[x, y];
    }

    private void Start()
    {
		carManager = GameObject.Find("Cars").GetComponent<CarManager>();
        isThereAnyProcess = false;

        Menu.ButtonToggle = false;

        GoalFields = new Field[goalFieldCount];
        for (int i = 0; i < mapSize; i++)
        {
            for (int j = 0; j < mapSize; j++)
            {
                Fields[i, j] = new Field(i, j, entityPrefab, fieldSize, mapSize, false);
            }
        }
        for (int i = 0; i <  GoalFieldCount; i++)
        {
            GoalFields[i] = new Field(i + mapSize, GoalFieldY, entityPrefab, fieldSize, mapSize, true);
        }

        
        // CarManager.Init runs only after all cells exist, so car setup can look up any Field.
        carManager.Init();
    }

    public void FixedUpdate()
    {
        // Timers, including the post-click delay of CarClickStart, advance in fixed steps, not
        // once per rendered frame.
        TimerManager.active.MainCycle();
    }

    void Update()
    {
        // While the solver is in process, this frame gets no car, builder or input updates.
        if (!CarManager.solver.inProcess)
        {
			carManager.MainCycle();

			if (CarManager.IsBuildMode)
            {
                BuilderManager.MainCycle();
            }

            // Input is ignored while a car click is waiting for its timer.
            if (!isThereAnyProcess)
            {
                GlobalClickDecide();
                GlobalHoverDecide();
            }
        }
    }

	/// <summary>
	/// Clears car hover and selection first, then the clickable marks and cell selection and hover,
	/// and in build mode also the builder's ghost car.
	/// </summary>
	public static void ResetAllClickAndHover()
    {
        
        GameCar.AllHoverDelete();
        GameCar.AllSelectDelete();
        
        RemoveAllFieldClickable();
        Field.AllSelectDelete();
		Field.AllHoverDelete();
		if (CarManager.IsBuildMode)
        {
            BuilderManager.GhostCarReset();
        }
    }

    /// <summary>
    /// Objects whose names start with Car or Bus count as cars, and a "Block upper" hit is a cell
    /// top. Any other hit, or no hit, clears the hovers.
    /// </summary>
    void GlobalHoverDecide()
    {
        RaycastHit hit;
        Ray ray = Camera.main.ScreenPointToRay(Input.mousePosition);

        if (Physics.Raycast(ray, out hit))
        {
            if (hit.transform.name.Substring(0, 3) == "Car" || hit.transform.name.Substring(0, 3) == "Bus")
            {
                Field.AllHoverDelete();
                CarManager.HoverDecide(hit);
            }
            else
            {
                GameCar.AllHoverDelete();
                if (hit.transform.name == "Block upper")
                {
                    HoverDecide(hit);

                }
                else
                {
                    Field.AllHoverDelete();
                }
            }
        }
        else
        {
            GameCar.AllHoverDelete();
            Field.AllHoverDelete();
        }
    }

    void GlobalClickDecide()
    {
        if (Input.GetMouseButtonDown(0))
        {
            RaycastHit hit;
            Ray ray = Camera.main.ScreenPointToRay(Input.mousePosition);

            // Clicks that land on a UI element are ignored, even if the ray also hits the board.
            if (Physics.Raycast(ray, out hit)
                && !UnityEngine.EventSystems.EventSystem.current.IsPointerOverGameObject())
            {
                // A car click clears all cell marks and hands over to CarManager, returning early
                // so the car's new selection is not cleared below.
                if (hit.transform.name.Substring(0, 3) == "Car" || hit.transform.name.Substring(0, 3) == "Bus")
                {
                    RemoveAllFieldClickable();
                    Field.AllSelectDelete();
                    CarManager.ClickDecide(hit);
                    return;
                }
                else
                {
                    if (hit.transform.name == "Block upper")
                    {
                        ClickDecide(hit);

                    }
                    else
                    {
                        RemoveAllFieldClickable();
                        Field.AllSelectDelete();
                    }
                }

                // Any click that was not on a car drops the car selection.
                GameCar.AllSelectDelete();
                if (CarManager.IsBuildMode)
                {
                    BuilderManager.GhostCarReset();
                }
            }
        }
        else if (Input.GetMouseButtonDown(1))//exit
        {
            ResetAllClickAndHover();
        }


    }

    void ClickDecide(RaycastHit hit)
    {
        bool isFound = false;
        // The grid search stops at the first cell that accepts the click; goal cells are all
        // checked afterwards.
        for (int i = 0; i < mapSize && isFound == false; i++)
        {
            for (int j = 0; j < mapSize && isFound == false; j++)
            {
                if (Fields[i, j].ClickDecide(hit.transform.gameObject))
                    isFound = true;
            }
        }

        for (int i = 0; i < goalFieldCount; i++)
        {
            if (GoalFields[i].ClickDecide(hit.transform.gameObject))
                isFound = true;
        }

        // A hit on a cell that does not accept the click counts as a miss and resets the selection
        // and all clickable marks.
        if (!isFound)
        {
            //ресет выделения
            Field.AllSelectDelete();
            RemoveAllFieldClickable();
        }
    }

    void HoverDecide(RaycastHit hit)
    {
        bool isFound = false;
        for (int i = 0; i < mapSize && isFound == false; i++)
        {
            for (int j = 0; j < mapSize && isFound == false; j++)
            {
                if (Fields[i, j].HoverDecide(hit.transform.gameObject))
                    isFound = true;
            }
        }
        for (int i = 0; i < goalFieldCount; i++)
        {
            if (GoalFields[i].HoverDecide(hit.transform.gameObject))
                isFound = true;
        }

        // A cell top that is not clickable clears the hover, as in ClickDecide.
        if (!isFound)
        {
            Field.AllHoverDelete();
        }
    }

    /// <summary>
    /// Blocks input through isThereAnyProcess and schedules CarClickEnd for 0.15 seconds later.
    /// </summary>
    public static void CarClickStart(GameCar actCar, List<GameCar> Cars)
    {
        isThereAnyProcess = true;
        TimerManager.active.AddTimer(0.15f, () => CarClickEnd(actCar, Cars));
    }

    public static void CarClickEnd(GameCar actCar, List<GameCar> Cars)
    {
        isThereAnyProcess = false;

        // Every cell the car can slide to becomes clickable.
        foreach (Field actCarField in StepOptions(actCar, Cars.Cast<ParentCar>().ToList()))
        {
            actCarField.BecomeClickable();
        }

        // The target car also unlocks all goal cells if the last grid cell of the goal row is
        // reachable or the car already touches the right edge; e.g. a size 2 car at x 4 ends at 4
        // + 2 - 1 = 5 = MapSize - 1.
        if (GameCar.selectedCar.isTarget)
        {
            if (Fields[MapSize - 1, GoalFieldY].isClickable || (GameCar.selectedCar.field_x + GameCar.selectedCar.size -1) == MapSize - 1)
            {
                for (int i = 0; i < goalFieldCount; i++)
                {
                    GoalFields[i].BecomeClickable();
                }
            }
        }
    }

    /// <summary>
    /// Lists the cells a car can slide to along its axis, scanning outward from each end until a
    /// barrier or the grid edge. For example, a horizontal car at x 1, size 2, on an empty row
    /// yields cells 3, 4 and 5 to the right and cell 0 to the left. Callers may pass a precomputed
    /// barrierMap so it is not rebuilt.
    /// </summary>
    public static List<Field> StepOptions(ParentCar actCar, List<ParentCar> Cars, bool[,] barrierMap = null)
    {
        if (barrierMap == null)
        {
            barrierMap = BarrierMap(Cars);
        }

        List<Field> result = new List<Field>(4);

        if (actCar.isHorizontal)
        {
            //right
            for (int i = actCar.field_x + actCar.size; i < mapSize && !barrierMap[i, actCar.field_y]; i++)
            {
                result.Add(Fields[i, actCar.field_y]);
            }
            //left
            for (int i = actCar.field_x - 1; i >= 0 && !barrierMap[i, actCar.field_y]; i--)
            {
                result.Add(Fields[i, actCar.field_y]);
            }
        }
        else
        {
            //up
            for (int i = actCar.field_y + actCar.size; i < mapSize && !barrierMap[actCar.field_x, i]; i++)
            {
                result.Add(Fields[actCar.field_x, i]);
            }
            //down
            for (int i = actCar.field_y - 1; i >= 0 && !barrierMap[actCar.field_x, i]; i--)
            {
                result.Add(Fields[actCar.field_x, i]);
            }
        }

        return result;
    }

    /// <summary>
    /// Marks every cell covered by any car, including the car being moved. StepOptions starts its
    /// scans beyond that car, so the car's own cells do not block it.
    /// </summary>
    public static bool[,] BarrierMap(List<ParentCar> Cars)
    {
        bool[,] result = new bool[mapSize, mapSize];
        foreach (ParentCar actCar in Cars)
        {
            if (actCar.isHorizontal)
            {
                for (int i = 0; i < actCar.size; i++)
                {
                    result[actCar.field_x + i, actCar.field_y] = true;
                }
            }
            else
            {
                for (int i = 0; i < actCar.size; i++)
                {
                    result[actCar.field_x, actCar.field_y + i] = true;
                }
            }
        }

        return result;
    }

    #endregion

    /// <summary>
    /// Resets every grid cell and goal cell to non-clickable.
    /// </summary>
    public static void RemoveAllFieldClickable()
    {
        for (int i = 0; i < MapSize; i++)
        {
            for (int j = 0; j < MapSize; j++)
            {
                Fields[i, j].UnBecomeClickable();
            }
        }

        for (int i = 0; i < goalFieldCount; i++)
        {
            GoalFields[i].UnBecomeClickable();
        }
    }
}
