using System.Collections.Generic;

/// <summary>
/// One move of the history: a GameCar in the player's moves, a SolverCar in the solver's search.
/// </summary>
public struct Step
{
    public ParentCar car;
    public Field step_from;
    public Field step_to;
}

/// <summary>
/// The cells one solver car can move to.
/// </summary>
public struct CarStep
{
    public SolverCar car;
    public List<Field> steps;
}

public static class PriorityQueueExtensions
{
    /// <summary>
    /// Drops the queued state equal to old (the same layout), where there is one, then queues
    /// element.
    /// </summary>
    public static void ReplaceOrEnqueue(this PriorityQueue<State, int> queue, State old, State element, int priority)
    {
        queue.Remove(old, out _, out _);
        queue.Enqueue(element, priority);
    }
}
