/// <summary>
/// Lightweight car model for the solver. MoveSolver shifts the anchor with CountMoves and returns a
/// cost of 1; MoveSolverBack sets an anchor directly to undo a move. Equals compares only anchor
/// coordinates and ignores size, axis and target flag.
/// </summary>
public class SolverCar : ParentCar
{
    public static SolverCar targetCar;

    public SolverCar(
        int field_x,
        int field_y,
        int size,
        bool isTarget,
        bool isHorizontal)
    {
        this.field_x = field_x;
        this.field_y = field_y;
        this.isHorizontal = isHorizontal;
        this.isTarget = isTarget;
        this.size = size;
        if (isHorizontal)
        {
            globPos = field_x;
        }
        else
        {
            globPos = field_y;
        }
    }

    public int MoveSolver(int target_x, int target_y)
    {
        int move_x = 0, move_y = 0;

        CountMoves(ref move_x, ref move_y, target_x, target_y);

        field_x += move_x;
        field_y += move_y;

        return 1;
    }

    public void MoveSolverBack(int target_x, int target_y)
    {
        field_x = target_x;
        field_y = target_y;
    }

    public override bool Equals(object other) => (other as SolverCar)?.field_x == field_x && (other as SolverCar).field_y == field_y;
}
