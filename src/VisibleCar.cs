/*
 * Base for cars with a scene object. It adds a type key, a facing direction and the grid-to-world
 * conversion used by placed cars and previews. fieldSize and mapSize are read once from
 * FieldManager when the class initializes.
 */
using UnityEngine;

public class VisibleCar : ParentCar
{
    public enum Directions { Up, Left, Down, Right };
    public string CarType { get; protected set; }
    public GameObject Entity { get; protected set; }
    public Directions direction { get; protected set; }
    protected static int fieldSize = FieldManager.FieldSize;
    protected static int mapSize = FieldManager.MapSize;

    /// <summary>
    /// Size comes from the first three characters of the prefab name; any other name leaves size
    /// unchanged.
    /// </summary>
    protected void SetSize(GameObject entityPrefab)
    {
        if (entityPrefab.name.Substring(0, 3) == "Car")
        {
            size = 2;
        }
        else if (entityPrefab.name.Substring(0, 3) == "Bus")
        {
            size = 3;
        }
    }

    /// <summary>
    /// Entity is nulled after Destroy, so repeat calls do nothing.
    /// </summary>
    public virtual void Delete()
    {
        if (Entity != null)
        {
            Destroy(Entity);
            Entity = null;
        }
    }

    /// <summary>
    /// Maps the anchor to the world centre of the vehicle on a board centred at the origin. A cell
    /// centre is fieldSize·x − mapSize·fieldSize/2 + fieldSize/2, plus half a cell for a car or a
    /// whole cell for a bus along its axis. Example with fieldSize 10 and mapSize 6: a horizontal
    /// car at x=0 gets −20, between the cell centres −25 and −15.
    /// </summary>
    protected void SetPositionAndRotations(GameObject entityPrefab, ref Vector3 pos, ref int rotation)
    {
        SetSize(entityPrefab);
        if (size == 2)
        {
            if (!isHorizontal)
            {
                pos = new Vector3(fieldSize * field_x - (mapSize * fieldSize) / 2 + fieldSize / 2,
                           12.60f,
                           fieldSize * field_y - (mapSize * fieldSize) / 2 + fieldSize / 2 + fieldSize / 2);
                rotation = 0;
            }

            else
            {
                pos = new Vector3(fieldSize * field_x - (mapSize * fieldSize) / 2 + fieldSize / 2 + fieldSize / 2,
                          12.60f,
                          fieldSize * field_y - (mapSize * fieldSize) / 2 + fieldSize / 2);
                rotation = 90;
            }
        }
        else if (size == 3)
        {
            if (!isHorizontal)
            {
                pos = new Vector3(fieldSize * field_x - (mapSize * fieldSize) / 2 + fieldSize / 2,
                         12.60f,
                         fieldSize * field_y - (mapSize * fieldSize) / 2 + fieldSize / 2 + fieldSize);
                rotation = 0;
            }
            else
            {
                pos = new Vector3(fieldSize * field_x - (mapSize * fieldSize) / 2 + fieldSize / 2 + fieldSize,
                              12.60f,
                              fieldSize * field_y - (mapSize * fieldSize) / 2 + fieldSize / 2);
                rotation = 90;
            }
        }
    }

    public VisibleCar(int field_x, int field_y, string carType, Directions direction)
    {
        this.CarType = carType;
        this.direction = direction;
        this.field_x = field_x;
        this.field_y = field_y;
    }
    public VisibleCar() { }
}
