/*
 * Represents one grid cell: it spawns its block, tracks its clickable, hovered and selected
 * states, and shows each state by recoloring the block's renderer. The static selectedField and
 * HoveredField keep at most one selected and one hovered cell at a time, and the static ghost car
 * previews where the selected car would move. Input reaches a cell only through ClickDecide and
 * HoverDecide, and only once the cell has been made clickable. In play mode a click moves the
 * selected car; in build mode it goes to BuilderManager.
 */
using UnityEngine;

public class Field : MonoBehaviour
{
    #region Members
    private GameObject Entity;

    public int field_x { get; private set; }
    public int field_y { get; private set; }

    private int fieldSize;

    private bool isSelected = false;
    private bool isHovered = false;

    private bool isGoalField;

    private Color BasicColor;
    private Color clickableColor;
    private Color hoveredColor;

    public bool isClickable { get; private set; }

    /// <summary>
    /// Shared by all cells, so only one movement preview exists. It is replaced on each hover and
    /// removed on click or hover exit.
    /// </summary>
    private static GhostCar moveGhostCar;

    private static Field selectedField = null;
    private static Field HoveredField = null;
    #endregion

    #region Constructors
    public Field(int field_x, int field_y, GameObject entityPrefab, int fieldSize, int mapSize, bool isInGoal)
    {
        this.isSelected = false;
        this.isHovered = false;

        isSelected = false;
        // Creating any cell clears the static selection and hover, so a rebuilt grid starts with
        // nothing selected.
        selectedField = null;
        HoveredField = null;

        this.isGoalField = isInGoal;
        this.field_x = field_x;
        this.field_y = field_y;
        this.fieldSize = fieldSize;

        // Centers the grid on the origin. With fieldSize 10 and mapSize 6, x = 10*field_x - 30 +
        // 5, so column 0 sits at -25 and column 5 at 25; cells with field_x beyond the grid
        // continue to the right.
        Vector3 pos = new Vector3(fieldSize * (field_x) - mapSize * fieldSize / 2 + fieldSize / 2, 5, fieldSize * (field_y) - mapSize * fieldSize / 2 + fieldSize / 2);
        Entity = Instantiate(entityPrefab, pos, Quaternion.identity);


        

        // The block that shows the state is child 1 of the spawned prefab, and every recolor in
        // this class uses that child.
        Renderer blockRenderer = Entity.transform.GetChild(1).gameObject.GetComponent<Renderer>();
        if (!isInGoal)
        {
            BasicColor = blockRenderer.material.color;
            // The clickable and hovered tints are built by adding to the base color, so the three
            // states differ.
            clickableColor = BasicColor + new Color(0, 2, 0);
            hoveredColor = clickableColor + new Color(1, 1, 1);
        }
        else
        {
            // Goal cells use a fixed base color and write it to the material, while other cells
            // take the material's own color as their base.
            BasicColor = new Color(1.5f, 1.38f, 0.24f);
            clickableColor = BasicColor + new Color(0, 3, 0);
            hoveredColor = clickableColor + new Color(1, 1, 1);
            blockRenderer.material.color = BasicColor;
        }

    }
    #endregion

    #region methods
    /// <summary>
    /// Acts only if the cell is clickable and the hit object is a direct child of this cell's
    /// entity. Clicking an unselected cell clears any other selection, performs the click and
    /// returns true. Clicking the already selected cell only clears the selection and returns
    /// false.
    /// </summary>
    public bool ClickDecide(GameObject CheckNode)
    {
        if (isClickable && Entity.transform.Equals(CheckNode.transform.parent))
        {
            if (!isSelected)
            {
                AllSelectDelete();
                Click();
                
                return true;
            }
            else
            {
                AllSelectDelete();
                return false;
            }
        }
        return false;
    }

    public bool HoverDecide(GameObject CheckNode)
    {
        if (isClickable && Entity.transform.Equals(CheckNode.transform.parent))
        {
            // Returns true on any match, even when the cell is already hovered, so repeated frames
            // over the same cell do not rebuild the ghost car.
            if (!isHovered)
            {
                AllHoverDelete();
                Hover();
            }
            return true;
        }
        return false;
    }

    private void Click()
    {
        // In play mode the solver step flag is cleared first, then GameCar.GlobalMove gets the
        // target coordinates and whether this is a goal cell.
        if (CarManager.IsBuildMode)
        {
            BuilderManager.FieldClick(this);
        }
        else
        {
            CarManager.solver.isSolverStep = false;

            GameCar.GlobalMove(field_x, field_y, isGoalField);
            moveGhostCar?.Delete();
        }

        isSelected = true;
        selectedField = this;
    }

    private void Hover()
    {
        if (!isSelected)
        {
            Entity.transform.GetChild(1).gameObject.GetComponent<Renderer>().material.color = hoveredColor;
            // Play mode requires GameCar.selectedCar to be set, since the preview copies its
            // entity to this cell.
            if (!CarManager.IsBuildMode)
            {
                moveGhostCar?.Delete();
                moveGhostCar = new GhostCar(GameCar.selectedCar.Entity, field_x, field_y);
            }
            else
            {
                BuilderManager.FieldHover(this);
            }
        }
        isHovered = true;
        HoveredField = this;
    }

    public static void AllSelectDelete()
    {
        if (!ReferenceEquals(selectedField, null))
        {
            selectedField.ElementSelectDelete();
            selectedField = null;
        }
    }

    public static void AllHoverDelete()
    {
        if (!ReferenceEquals(HoveredField, null))
        {
            HoveredField.ElementHoverDelete();
            HoveredField = null;

            if (CarManager.IsBuildMode)
            {
                BuilderManager.FieldHoverDelete();
            }
        }
    }

    private void ElementSelectDelete()
    {
        Renderer blockRenderer = Entity.transform.GetChild(1).gameObject.GetComponent<Renderer>();
        if (isClickable)
        {
            blockRenderer.material.color = clickableColor;
        }
        else
        {
            blockRenderer.material.color = BasicColor;
        }
        isSelected = false;
    }

    private void ElementHoverDelete()
    {
        // A selected cell keeps its color when the pointer leaves. The ghost car is removed either
        // way.
        if (!isSelected)
        {
            Renderer blockRenderer = Entity.transform.GetChild(1).gameObject.GetComponent<Renderer>();
            if (isClickable)
            {
                blockRenderer.material.color = clickableColor;
            }
            else
            {
                blockRenderer.material.color = BasicColor;
            }
        }
        isHovered = false;
        moveGhostCar?.Delete();
    }

    /// <summary>
    /// These methods change color only on a real state change, so repeated calls do nothing.
    /// </summary>
    public void BecomeClickable()
    {
        if (!isClickable)
        {
            Entity.transform.GetChild(1).gameObject.GetComponent<Renderer>().material.color = clickableColor;
            isClickable = true;
        }
    }
    public void UnBecomeClickable()
    {
        if (isClickable)
        {
            Entity.transform.GetChild(1).gameObject.GetComponent<Renderer>().material.color = BasicColor;
            isClickable = false;
        }
    }
    #endregion
}
