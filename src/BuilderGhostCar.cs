/*
 * Builder-mode preview car: a see-through copy of a car or bus prefab that follows the mouse,
 * turns with the scroll wheel and marks the board cells where it could be placed. Each frame
 * MainCycle reads the wheel and, unless a field is hovered, moves the preview under the cursor.
 * FieldHover snaps the preview onto a cell and stores that cell's coordinates, and FieldClick then
 * turns those coordinates into a real car through CarManager. Every direction change rebuilds the
 * clickable cells. The direction is kept in a static field, so the next preview starts where the
 * last one stopped.
 */
using System;
using System.Linq;
using UnityEngine;

public class BuilderGhostCar : GhostCar
{
    static Ray ray;
    static RaycastHit hit;
    /// <summary>
    /// Offset added to the raycast hit point so the preview keeps a fixed distance from the cursor
    /// along its driving axis; set by SetDistancesFromCursor.
    /// </summary>
    private float x_DistanceFromCursor;
    private float y_DistanceFromCursor;
    private bool isHoveredField;
    private Field hoveredField;
    float scroll;
    /// <summary>
    /// Counts calls in a row with no wheel input; at five, scrollMode is reset so the next wheel
    /// movement can rotate again.
    /// </summary>
    float scrollBreakQuantity;
    /// <summary>
    /// While true, wheel input does not rotate, so one continuous wheel gesture turns the preview
    /// only once.
    /// </summary>
    bool scrollMode;
    private CarManager carManager = GameObject.Find("Cars").GetComponent<CarManager>();

    /// <summary>
    /// Outlives Delete, so the next preview opens facing the way the last one was left.
    /// </summary>
    private static Directions savedDirection = Directions.Right;

    public BuilderGhostCar(string carType) : this(CarManager.carTypeDictionary[carType])
    {
    }

    public BuilderGhostCar(GameObject entityPrefab)
    {
        scrollBreakQuantity = 0;
        Vector3 startPos = new Vector3(0, 0, 0);
        scrollMode = false;
        Entity = Instantiate(entityPrefab, startPos, entityPrefab.transform.rotation);
        CarType = CarManager.carTypeDictionary.FirstOrDefault(x => x.Value == entityPrefab).Key;
        Entity.name = "GhostCar";
        MakeTransparent(0.35f);
        // A disabled collider is not hit by Physics.Raycast, so the cursor ray in MoveToCursor
        // passes through the preview.
        Entity.GetComponent<Collider>().enabled = false;
        ChangeDirection(savedDirection);
        // ChangeDirection above ran before size was taken from this prefab, so offsets and
        // clickable cells are computed again here.
        SetSize(entityPrefab);
        SetDistancesFromCursor();
        AssignClickableStates();

        hoveredField = null;
    }

    /// <summary>
    /// A car (size 2) is offset by the integer half of fieldSize and a bus by a whole fieldSize,
    /// opposite its facing: on x for Left/Right, on z for Up/Down. Example with fieldSize 10 facing
    /// Right: x offset is -5 for a car and -10 for a bus.
    /// </summary>
    private void SetDistancesFromCursor()
    {
        int distance;
        if (size == 2) distance = fieldSize / 2;
        else distance = fieldSize;

        switch (direction)
        {
            case Directions.Up:
                y_DistanceFromCursor = -distance;
                x_DistanceFromCursor = 0;
                break;
            case Directions.Down:
                x_DistanceFromCursor = 0;
                y_DistanceFromCursor = distance;
                break;
            case Directions.Right:
                x_DistanceFromCursor = -distance;
                y_DistanceFromCursor = 0;
                break;
            case Directions.Left:
                x_DistanceFromCursor = distance;
                y_DistanceFromCursor = 0;
                break;
        }
    }

    /// <summary>
    /// Wheel rotation runs first; cursor following is skipped while a field hover holds the preview
    /// on a cell.
    /// </summary>
    public void MainCycle()
    {

        RollerBehave();

        if (Entity != null)
            if (hoveredField == null)
                MoveToCursor();
    }

    private void RollerBehave()
    {
        scroll = Input.GetAxis("Mouse ScrollWheel");

        if (scroll == 0)
        {
            scrollBreakQuantity++;
            if (scrollBreakQuantity >= 5)
            {
                scrollMode = false;
            }
        }
        else
        {
            scrollBreakQuantity = 0;

            var arr = Enum.GetValues(typeof(Directions));

            // A negative wheel value steps forward through Up, Left, Down, Right and wraps. A
            // positive value steps back, and Up (index 0) wraps to Right (index 3). The hover is
            // dropped first so the preview returns to the cursor.
            if ((!scrollMode) && (scroll < 0))
            {
                FieldHoverDelete();
                MoveToCursor();

                scrollMode = true;

                int index = (Array.IndexOf(arr, direction) + 1) % 4;
                ChangeDirection((Directions)arr.GetValue(index));
            }
            else
            {
                if ((!scrollMode) && (scroll >= 0))
                {
                    FieldHoverDelete();
                    MoveToCursor();

                    scrollMode = true;

                    int index = (Array.IndexOf(arr, direction) - 1) % 4;
                    if (index < 0) index = 3;
                    ChangeDirection((Directions)arr.GetValue(index));
                }
            }
        }
    }

    private void MoveToCursor()
    {
        // When the ray hits nothing the position is left as it was; height 12.6 matches
        // SetPositionAndRotations.
        ray = Camera.main.ScreenPointToRay(Input.mousePosition);

        if (Physics.Raycast(ray, out hit))
        {
            Entity.transform.position = new Vector3(hit.point.x + x_DistanceFromCursor, 12.6f, hit.point.z + y_DistanceFromCursor);
        }
    }

    /// <summary>
    /// Rotations match those GameCar gives a placed car: Up 180, Down 0, Right 270, Left 90.
    /// isHorizontal is set before AssignClickableStates, which reads it for the goal-row rule, and
    /// old clickable marks are cleared so cells valid only for the old direction do not stay
    /// active.
    /// </summary>
    public void ChangeDirection(Directions direction)
    {
        this.direction = direction;
        switch (direction)
        {
            case Directions.Up:
                {
                    Entity.transform.rotation = Quaternion.Euler(0, 180, 0);
                    isHorizontal = false;
                    break;
                }
            case Directions.Down:
                {
                    Entity.transform.rotation = Quaternion.Euler(0, 0, 0);
                    isHorizontal = false;
                    break;
                }
            case Directions.Right:
                {
                    Entity.transform.rotation = Quaternion.Euler(0, 270, 0);
                    isHorizontal = true;
                    break;
                }
            case Directions.Left:
                {
                    Entity.transform.rotation = Quaternion.Euler(0, 90, 0);
                    isHorizontal = true;
                    break;
                }
        }
        SetDistancesFromCursor();

        FieldManager.RemoveAllFieldClickable();
        AssignClickableStates();
    }

    /// <summary>
    /// Marks each free cell from which size free cells in a row lie toward decreasing j (Up),
    /// increasing j (Down), increasing i (Left) or decreasing i (Right). Example: a bus facing Up
    /// at (2,4) needs (2,4), (2,3) and (2,2) free. The map edge stops the count.
    /// </summary>
    private void AssignClickableStates()
    {
        var occupationMap = FieldManager.BarrierMap(CarManager.cars.Cast<ParentCar>().ToList());

        for (int i = 0; i < mapSize; i++)
        {
            for (int j = 0; j < mapSize; j++)
            {
                if (!occupationMap[i, j])
                {
                    int k = 1;
                    switch (direction)
                    {
                        case Directions.Up:
                            while (k < size && j - k >= 0 && !occupationMap[i, j - k])
                                k++;
                            break;
                        case Directions.Left:
                            while (k < size && i + k < mapSize && !occupationMap[i + k, j])
                                k++;
                            break;
                        case Directions.Down:
                            while (k < size && j + k < mapSize && !occupationMap[i, j + k])
                                k++;
                            break;
                        case Directions.Right:
                            while (k < size && i - k >= 0 && !occupationMap[i - k, j])
                                k++;
                            break;
                    }

                    if (k == size)
                        if ((!isHorizontal || j != FieldManager.GoalFieldY || GameCar.targetCar == null))
                            FieldManager.Fields[i, j].BecomeClickable();
                }
            }
        }
    }



    /// <summary>
    /// If placement was started from another car, removing the preview also leaves builder state.
    /// </summary>
    public override void Delete()
    {
        if (Entity != null)
        {
            if (BuilderManager.deleteFromOtherCar)
            {
                BuilderManager.ChangeState(false);
            }
        }

        base.Delete();


        savedDirection = direction;
    }

    /// <summary>
    /// For Up and Right the hovered cell is the highest-index end of the vehicle. The drawn
    /// position is therefore pulled back by size-1 cells, matching the cells AssignClickableStates
    /// checked.
    /// </summary>
    public void FieldHover(Field field)
    {
        hoveredField = field;
        field_x = field.field_x;
        field_y = field.field_y;

        Vector3 position = new Vector3();
        int rotation = 0;
        SetPositionAndRotations(Entity, ref position, ref rotation);
        switch (direction)
        {
            case Directions.Up:
                position += new Vector3(0, 0, (-((size - 1) * fieldSize)));
                break;
            case Directions.Right:
                position += new Vector3((-((size - 1) * fieldSize)), 0, 0);
                break;
        }

        Entity.transform.position = position;

        MakeTransparent(0.5f);
    }

    public void FieldHoverDelete()
    {
        Field.AllHoverDelete();
        hoveredField = null;
        MakeTransparent(0.35f);
    }

    /// <summary>
    /// Needs a FieldHover first, since its stored field_x and field_y become the anchor. For Up and
    /// Right the anchor moves to the lowest-index cell. Example: a bus facing Right hovered at x=4
    /// is created at x=2 and covers cells 2 to 4.
    /// </summary>
    public void FieldClick(Field field)
    {
        Field.AllHoverDelete();
        FieldManager.RemoveAllFieldClickable();
        FieldHoverDelete();

        GameObject entityPrefab = Instantiate(Entity, Entity.transform.position, Entity.transform.rotation);
        if (size == 2)
        {
            entityPrefab.name = "Car_builder";
            switch (direction)
            {
                case Directions.Up:
                    field_y--;
                    break;
                case Directions.Right:
                    field_x--;
                    break;
            }
        }
        else
        {
            entityPrefab.name = "Bus_builder";
            switch (direction)
            {
                case Directions.Up:
                    field_y -= 2;
                    break;
                case Directions.Right:
                    field_x -= 2;
                    break;
            }
        }

        MakeRealFromGhost(ref entityPrefab);

        carManager.CreateCar(field_x, field_y, CarType, direction, carManager.winParticle);
        Destroy(entityPrefab);

        // Otherwise Delete leaves builder state when this preview is removed.
        if (!BuilderManager.deleteFromOtherCar)
        {
            BuilderManager.ChangeState(false);
        }
    }

    /// <summary>
    /// Reverses MakeTransparent: Standard opaque mode with depth writes, the shader's own render
    /// queue, a white tint and the collider enabled again.
    /// </summary>
    private void MakeRealFromGhost(ref GameObject entityPrefab)
    {
        Renderer entityRenderer = entityPrefab.GetComponent<Renderer>();
        entityRenderer.material.shader = Shader.Find("Standard");
        entityRenderer.material.SetFloat("_Mode", 0.0f);
        entityRenderer.material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
        entityRenderer.material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.Zero);
        entityRenderer.material.SetInt("_ZWrite", 1);
        entityRenderer.material.EnableKeyword("_ALPHATEST_ON");
        entityRenderer.material.DisableKeyword("_ALPHABLEND_ON");
        entityRenderer.material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        entityRenderer.material.renderQueue = -1;
        entityRenderer.material.color = Color.white;
        entityPrefab.GetComponent<Collider>().enabled = true;
    }
}
