/*
 * Models one node of a search over car layouts: its own copy of every car, the steps that led to
 * it and a cost so far. ShowActualStates expands a node by moving each car to each option
 * FieldManager reports, snapshotting the layout into a new State and moving the car back. Estimate
 * adds to that cost a count of cars judged to stand in the target car's way, found by two mutually
 * recursive sweeps. Equality looks only at car positions, so layouts reached by different step
 * histories compare equal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class State
{
    /// <summary>
    /// Each construction copies the parent's list and appends one step, so sibling states never
    /// share a list.
    /// </summary>
    public List<Step> stepHistory { get; private set; }

    public CarListState cars { get; private set; }

    /// <summary>
    /// Points into the copied list. If several cars are flagged isTarget the last one wins, and at
    /// least one must be flagged because isWinned and Estimate dereference it.
    /// </summary>
    SolverCar targetCar;
    
    int depth;

    /// <summary>
    /// Free cells right of the target car; for example, MapSize 6, field_x 2 and size 2 give 6 - 4
    /// = 2.
    /// </summary>
    int distanceEstimate { get { return (FieldManager.MapSize - (targetCar.field_x + targetCar.size)); } }

    /// <summary>
    /// Read once when the State type is initialised, so later changes to FieldManager.MapSize are
    /// not seen here.
    /// </summary>
    private static int mapSize = FieldManager.MapSize;

    /// <summary>
    /// For example, depth 3 with two barrier cars gives 3 + 1 + 2 = 6.
    /// </summary>
    public int Estimate { get { return depth + 1 + barrierCarsNumber(); } }
    
    /// <summary>
    /// stepHistory must not be null. newStep is appended even when it is left at its default value,
    /// so the history grows by exactly one entry per construction.
    /// </summary>
    public State(List<SolverCar> cars, int depth, List<Step> stepHistory, Step newStep = default(Step) ) 
    {
        this.depth = depth;
        this.cars = new CarListState(cars);
        this.stepHistory = new List<Step>(stepHistory);
        this.stepHistory?.Add(newStep);
        for(int i = 0; i < this.cars.cars.Count; i++) 
        {
            if(this.cars.cars[i].isTarget) 
            {
                targetCar = this.cars.cars[i];   
            }
        }    
    }

    public override bool Equals(object other)
    {
        return cars.Equals(((State)other).cars);
    }

    List<CarStep> ShowActualSteps() 
    {
        List<CarStep> carSteps = new List<CarStep>(cars.cars.Count);
        // One barrier map is built per expansion and shared by every car's StepOptions query.
        bool[,] barrierMap = FieldManager.BarrierMap(cars.cars.Cast<ParentCar>().ToList());
        for(int i = 0; i < cars.cars.Count; i++) 
        {
            List<Field> steps = FieldManager.StepOptions(cars.cars[i],cars.cars.Cast<ParentCar>().ToList(), barrierMap);
            CarStep carStep = new CarStep
            {
                car = cars.cars[i],
                steps = steps
            };
            carSteps.Add(carStep);
        }
        return carSteps;
    }

    public List<State> ShowActualStates() 
    {
        List<CarStep> actSteps = ShowActualSteps();
        List<State> States = new List<State>(actSteps.Count);
        foreach(CarStep act in actSteps) 
        {
            foreach(Field step in act.steps) 
            {
                SolverCar car = act.car;
                int prevStep_x = car.field_x;
                int prevStep_y = car.field_y;
                // Moves this state's own car copy in place; the returned value becomes the extra
                // cost added to depth.
                int difference = car.MoveSolver(step.field_x,step.field_y);
                // This must run while the car is still moved, because the CarListState copy taken
                // here is what gives the successor its new layout. The Step keeps the car from
                // this state's list, and step_from holds the field the car was moved to.
                State newState = new State(cars.cars,depth+difference,stepHistory,new Step()
                {
                    car = car,
                    step_from = step
                });   
                States.Add(newState);
                // Restores the position so that later options and this state itself still see the
                // original layout.
                car.MoveSolverBack(prevStep_x, prevStep_y);
            }
        }
        return States;
    }
    
    /// <summary>
    /// Tests a fixed column of 4 rather than a value derived from mapSize or the car's size.
    /// </summary>
    public bool isWinned() 
    {
        if(targetCar.field_x == 4) 
        {
            return true;
        } 
        return false;
    }

    /// <summary>
    /// Counts vertical cars lying right of the target car that span its row, plus the cars the
    /// recursive sweeps find blocking them. For each such car it tries clearing the row in both y
    /// directions and keeps the smaller set. That set carries into the next car's check, so no car
    /// is counted twice.
    /// </summary>
    private int barrierCarsNumber()
    {
        int firstColumn = targetCar.field_x + targetCar.size-1;
        int firstRow = targetCar.field_y;
        
        HashSet<SolverCar> barrierCars = new HashSet<SolverCar>();

        //Calculate Vertical
        foreach (SolverCar car in  (cars.cars.Where(x => x.isHorizontal == false)))
        { 

            // end and start are the car's top and bottom rows relative to the target row, and end
            // <= 0 <= start means the car covers that row. For example, target row 2 and a car at
            // y 1 with size 3 give end -1 and start 1.
            int end = car.field_y - firstRow;
            int start = (car.field_y + car.size - 1) - firstRow;
            if (!barrierCars.Contains(car) && firstColumn < car.field_x && start >= 0 && end <= 0)
            {
                barrierCars.Add(car);
                // These become shift distances: end is how far the top must move toward larger y
                // to pass the row, and start is how far the bottom must move toward smaller y. In
                // the example, both are 2.
                start = Mathf.Abs(start);
                end = Mathf.Abs(end);
                end += 1;
                start += 1;
                HashSet<SolverCar> bestBarrierCars = barrierCars.ToHashSet();
                HashSet<SolverCar> bestBarrierCars_2 = barrierCars.ToHashSet();
                int bestApprox = int.MaxValue;
                int bestApprox_2 = int.MaxValue;
                // A direction is tried only if the shifted car stays on the board. In the example
                // the bottom, 3 + 2 = 5, must be below mapSize, while 1 - 2 = -1 rules out the
                // other direction.
                if (((car.field_y + (car.size-1)) + end) < mapSize) 
                {
                    bestBarrierCars = RecursiveHeuristics_Vertical(bestBarrierCars, car, end);
                    if(bestBarrierCars != null)
                    {
                        bestApprox = bestBarrierCars.Count();
                    }
                }
                if ((car.field_y - start) >= 0) 
                {
                    bestBarrierCars_2 = RecursiveHeuristics_Vertical(bestBarrierCars_2, car,-start);
                    if(bestBarrierCars_2 != null)
                    {
                        bestApprox_2 = bestBarrierCars_2.Count();
                    }
                }
                // The smaller set wins and ties go to the smaller-y trial. If neither direction
                // fits, both counts stay int.MaxValue, and the kept copy holds the earlier cars
                // plus this one.
                if (bestApprox < bestApprox_2)
                {
                    barrierCars = bestBarrierCars;
                }
                else
                {
                    barrierCars = bestBarrierCars_2;
                }
            }
        }




        return barrierCars.Count();
    }
    /// <summary>
    /// Collects the cars in the way when the vertical car rootBarrierCar shifts by rootDif rows
    /// (positive toward larger y), then recursively the cars blocking those. It grows the set it is
    /// given, so callers pass a copy. Every recursive call comes after a new car is added, so
    /// recursion depth is bounded by the number of cars.
    /// </summary>
    private HashSet<SolverCar> RecursiveHeuristics_Vertical(HashSet<SolverCar> barrierCars, SolverCar rootBarrierCar, int rootDif)
    {
        foreach (SolverCar car in cars.cars)
        {
            if (!barrierCars.Contains(car))
            {
                // A candidate must occupy the root's column: a horizontal car's span must contain
                // it, and a vertical car, whose start equals its end, must share field_x.
                int end = car.field_x - rootBarrierCar.field_x;
                int start;
                if (car.isHorizontal)
                {
                    start = (car.field_x + car.size - 1) - rootBarrierCar.field_x;
                }
                else
                {
                    start = end;
                }
                if ( start >= 0 && end <= 0)
                {
                    bool isInSweptRange;
                    // For positive shifts the candidate's field_y must lie between the root's top
                    // and its shifted bottom; for example, root y 1, size 2 and rootDif 2 give
                    // rows 1 to 4. For negative shifts the range runs from root.field_y + rootDif
                    // to the root's top.
                    if(rootDif>0)
                    {
                        if (car.isHorizontal)
                        {
                            isInSweptRange = car.field_y >= rootBarrierCar.field_y && car.field_y <= rootBarrierCar.field_y + rootDif + rootBarrierCar.size - 1;
                        }
                        else
                        {
                            isInSweptRange = car.field_y >= rootBarrierCar.field_y && car.field_y <= rootBarrierCar.field_y + rootDif + rootBarrierCar.size - 1;
                        }
                    }
                    else
                    {
                        if (car.isHorizontal)
                        {
                            isInSweptRange = car.field_y >= rootBarrierCar.field_y + rootDif && car.field_y <= rootBarrierCar.field_y;
                        }
                        else
                        {
                            isInSweptRange = (car.field_y + car.size-1) >= rootBarrierCar.field_y + rootDif && car.field_y <= rootBarrierCar.field_y;
                        }
                    }
                        


                    if (isInSweptRange)
                    {
                        barrierCars.Add(car);

                        // A horizontal blocker must slide along x until it leaves the root's
                        // column. With the root at x 3 and a size 2 car at x 2, start 0 and end -1
                        // become shifts of 1 toward smaller x and 2 toward larger x, and the
                        // smaller resulting set is kept.
                        if (car.isHorizontal) 
                        {
                            start = Mathf.Abs(start);
                            end = Mathf.Abs(end);
                            start += 1;
                            end += 1;

                            HashSet<SolverCar> bestBarrierCars = barrierCars.ToHashSet();
                            HashSet<SolverCar> bestBarrierCars_2 = barrierCars.ToHashSet();
                            int bestApprox = int.MaxValue;
                            int bestApprox_2 = int.MaxValue;
                            if (((car.field_x + (car.size - 1)) + end) < mapSize)
                            {
                                bestBarrierCars = RecursiveHeuristics_Horizontal(bestBarrierCars, car, end);
                                if (bestBarrierCars != null)
                                {
                                    bestApprox = bestBarrierCars.Count();
                                }
                            }
                            if ((car.field_x - start) >= 0)
                            {
                                bestBarrierCars_2 = RecursiveHeuristics_Horizontal(bestBarrierCars_2, car, -start);
                                if (bestBarrierCars_2 != null)
                                {
                                    bestApprox_2 = bestBarrierCars_2.Count();
                                }
                            }
                            if (bestApprox < bestApprox_2)
                            {
                                barrierCars = bestBarrierCars;
                            }
                            else
                            {
                                barrierCars = bestBarrierCars_2;
                            }
                        }
                        else if(car.field_y+rootDif >= 0 && (car.field_y + car.size-1+rootDif) < mapSize)
                        {
                            // A vertical blocker in the same column is pushed by the same rootDif,
                            // and only when that keeps it on the board; otherwise it stays counted
                            // with no deeper search.
                            HashSet<SolverCar> bestBarrierCars = barrierCars.ToHashSet();
                            bestBarrierCars = RecursiveHeuristics_Vertical(bestBarrierCars, car,rootDif);
                            if(bestBarrierCars != null)
                            {
                                barrierCars = bestBarrierCars;
                            }
                        } 

                         
                    }
                }
            }
        }
        return barrierCars;
    }

    /// <summary>
    /// Mirrors RecursiveHeuristics_Vertical with the axes swapped. The horizontal root shifts by
    /// rootDif columns, and candidates must occupy its row. Vertical blockers are cleared off that
    /// row in both y directions, and horizontal ones are pushed along x by the same rootDif.
    /// </summary>
    private HashSet<SolverCar> RecursiveHeuristics_Horizontal(HashSet<SolverCar> barrierCars, SolverCar rootBarrierCar, int rootDif)
    {
        foreach (SolverCar car in cars.cars)
        {
            if (!barrierCars.Contains(car) )
            {
                int end = car.field_y - rootBarrierCar.field_y;
                int start;
                if (car.isHorizontal)
                {
                    start = end;
                }
                else
                {
                    start =  (car.field_y + car.size - 1) - rootBarrierCar.field_y;
                }
                if (start >= 0 && end <= 0)
                {
                    bool isInSweptRange;
                    if (rootDif > 0)
                    {
                        if (car.isHorizontal)
                        {
                            isInSweptRange = car.field_x >= rootBarrierCar.field_x && car.field_x <= rootBarrierCar.field_x + rootDif + rootBarrierCar.size - 1;
                        }
                        else
                        {
                            isInSweptRange = car.field_x >= rootBarrierCar.field_x && car.field_x <= rootBarrierCar.field_x + rootDif + rootBarrierCar.size - 1;
                        }
                    }
                    else
                    {
                        if (car.isHorizontal)
                        {
                            // For negative shifts a horizontal candidate matches once its right
                            // end reaches root.field_x + rootDif.
                            isInSweptRange = car.field_x + car.size - 1 >= rootBarrierCar.field_x + rootDif && car.field_x <= rootBarrierCar.field_x;
                        }
                        else
                        {
                            isInSweptRange = car.field_x >= rootBarrierCar.field_x + rootDif && car.field_x <= rootBarrierCar.field_x;
                        }
                    }


                    if (isInSweptRange)
                    {
                        barrierCars.Add(car);

                        if (!car.isHorizontal)
                        {
                            start = Mathf.Abs(start);
                            end = Mathf.Abs(end);
                            start += 1;
                            end += 1;

                            HashSet<SolverCar> bestBarrierCars = barrierCars.ToHashSet();
                            HashSet<SolverCar> bestBarrierCars_2 = barrierCars.ToHashSet();
                            int bestApprox = int.MaxValue;
                            int bestApprox_2 = int.MaxValue;
                            if (((car.field_y + (car.size - 1)) + end) < mapSize)
                            {
                                bestBarrierCars = RecursiveHeuristics_Vertical(bestBarrierCars, car, end);
                                if (bestBarrierCars != null)
                                {
                                    bestApprox = bestBarrierCars.Count();
                                }
                            }
                            if ((car.field_y - start) >= 0)
                            {
                                bestBarrierCars_2 = RecursiveHeuristics_Vertical(bestBarrierCars_2, car, -start);
                                if (bestBarrierCars_2 != null)
                                {
                                    bestApprox_2 = bestBarrierCars_2.Count();
                                }
                            }
                            if (bestApprox < bestApprox_2)
                            {
                                barrierCars = bestBarrierCars;
                            }
                            else
                            {
                                barrierCars = bestBarrierCars_2;
                            }
                        }
                        else if (car.field_x + rootDif >= 0 && (car.field_x + car.size - 1 + rootDif) < mapSize)
                        {
                            HashSet<SolverCar> bestBarrierCars = barrierCars.ToHashSet();
                            bestBarrierCars = RecursiveHeuristics_Horizontal(bestBarrierCars, car, rootDif);
                            if (bestBarrierCars != null)
                            {
                                barrierCars = bestBarrierCars;
                            }
                        }
                    }
                }
            }
        }
        return barrierCars;
    }

}
