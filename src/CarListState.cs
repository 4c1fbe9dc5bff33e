/*
 * Snapshot of a car layout. The constructor deep-copies each SolverCar, and equality and hashing
 * use only each car's globPos, compared in list order.
 */
using System.Collections.Generic;

public struct CarListState
{
    public List<SolverCar> cars;
    public CarListState(List<SolverCar> cars) 
    {
        this.cars = new List<SolverCar>();
        foreach (SolverCar car in cars) 
        {
            SolverCar car_copy = new SolverCar(car.field_x,car.field_y,car.size,car.isTarget,car.isHorizontal);
            this.cars.Add(car_copy);
        }
    }

    public override bool Equals(object other)
    {
        CarListState otherCarListState = (CarListState)other;
        for(int i = 0; i < cars.Count; i++) 
        {
            if(cars[i].globPos != otherCarListState.cars[i].globPos) 
            {
                return false;
            }
        }
        return true;
    }

    public override int GetHashCode()
    {
        int hash = 0;
        for(int i = 0; i < cars.Count; i++) 
        {
            // Positions 5 then 7 give (0*31 + 5)*31 + 7 = 162, so the order of the cars changes
            // the hash.
            hash = hash*31+cars[i].globPos;
        }
        return hash; 
    }


}
