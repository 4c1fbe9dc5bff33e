/*
 * Grid state shared by every car kind: the anchor (lowest-index cell), length and axis. CountMoves
 * gives the shift that lands the end facing the target on the target cell. For example, a
 * horizontal size-3 car at x=1 (cells 1 to 3) gets +2 toward x=5 and -1 toward x=0.
 */
using UnityEngine;

public abstract class ParentCar : MonoBehaviour
{
    public int field_x { get; protected set; }
    public int field_y { get; protected set; }
    public int globPos { get; protected set; }
    public int size { get; protected set; }                    //2 или 3
    public bool isHorizontal { get; protected set; }            //direction
    public bool isTarget { get; protected set; }

    protected void CountMoves(ref int move_x, ref int move_y, int target_x, int target_y)
    {
        if (isHorizontal)
        {
            move_y = 0;
            if (target_x < field_x)
            {
                move_x = target_x - field_x;
            }
            else
                move_x = target_x - (field_x + size - 1);
        }
        else
        {
            move_x = 0;
            if (target_y < field_y)
            {
                move_y = target_y - field_y;
            }
            else
                move_y = target_y - (field_y + size - 1);
        }
    }
}
