/*
 * Produces a random puzzle layout with the same placement rules as DesktopGenerator, but entirely
 * as Unity coroutines. Init must be called with the CarManager first, and Generate must be started
 * with StartCoroutine. Each placement attempt yields to SetGeneratePositions, which in turn yields
 * to one solver coroutine per candidate slot, one after another. The generatorCar_* fields
 * describe the current car and receive the chosen slot, and possiblePositions collects results
 * only through TryPutFromGeneratorEnd.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using System.Collections;

public class WebGenerator : MonoBehaviour
{
	private static CarManager carManager;
	private int generatorCar_Size;
	private bool generatorCar_isHorizontal;
	/// <summary>
	/// Static and shared by all instances. It becomes false after a search finds no slot, which
	/// ends the loop in Generate.
	/// </summary>
	private static bool generatorCar_continueGeneration = true;
	private int generatorCar_x_pos;
	private int generatorCar_y_pos;
	public bool isDuringGeneration { get; private set; }
	System.Random random = new System.Random();
	List<Pos> possiblePositions;
	/// <summary>
	/// Stores the CarManager used for car creation and solver runs in a static field, so the last
	/// call applies to every instance.
	/// </summary>
	public void Init(CarManager act_carManager)
	{
		isDuringGeneration = false;
		carManager = act_carManager;
	}

	/// <summary>
	/// Each yield return StartCoroutine below waits for the nested search to finish before the
	/// result fields are read.
	/// </summary>
	public IEnumerator Generate()
	{
		isDuringGeneration = true;
		Array values = Enum.GetValues(typeof(VisibleCar.Directions));

		generatorCar_continueGeneration = true;

		// The target car goes in the goal row at a random column in 0..MapSize-4.
		generatorCar_x_pos = random.Next(FieldManager.MapSize - 3);
		generatorCar_y_pos = FieldManager.GoalFieldY;
		carManager.CreateCar(generatorCar_x_pos, generatorCar_y_pos, carManager.car2Prefab, VisibleCar.Directions.Right, carManager.winParticle);
		CarManager.solver.LoadingStart();


		int maxCarNumber = 30;

		// The loop ends after 30 iterations, after a car that fits nowhere, or when
		// CarManager.killTasks is set.
		for (int i = 0; i < maxCarNumber && generatorCar_continueGeneration && !CarManager.killTasks; i++)
		{
			VisibleCar.Directions newCarDirection;
			GameObject newCarType = carManager.carPrefabs[random.Next(carManager.carPrefabs.Count)];

			if (i < 3)
			{
				newCarDirection = (VisibleCar.Directions)(i % 4);
			}
			else
			{
				if (random.Next(2) == 0)//50%
				{
					newCarDirection = (VisibleCar.Directions)(values.GetValue(random.Next(values.Length)));
					// A random direction uses up two of the 30 iterations.
					i++;
				}
				else//50%
				{
					newCarDirection = (VisibleCar.Directions)(i % 4);
				}
			}

			if (newCarDirection == VisibleCar.Directions.Left || newCarDirection == VisibleCar.Directions.Right)
			{
				generatorCar_isHorizontal = true;
			}
			else
			{
				generatorCar_isHorizontal = false;
			}

			if (newCarType.name.Substring(0, 3) == "Car")
			{
				generatorCar_Size = 2;
			}
			else
			{
				generatorCar_Size = 3;
			}


			// On return, generatorCar_x_pos and generatorCar_y_pos hold the chosen slot, or
			// generatorCar_continueGeneration is false.
			yield return StartCoroutine(SetGeneratePositions(newCarType, newCarDirection));

			if (generatorCar_continueGeneration)
			{
				carManager.CreateCar(generatorCar_x_pos, generatorCar_y_pos, newCarType, newCarDirection, carManager.winParticle);
			}
			else
			{
				// Fallback: try the other orientation with the same prefab.
				if (generatorCar_isHorizontal)
				{
					generatorCar_isHorizontal = false;
					newCarDirection = VisibleCar.Directions.Up;
				}
				else
				{
					generatorCar_isHorizontal = true;
					newCarDirection = VisibleCar.Directions.Right;
				}

				yield return StartCoroutine(SetGeneratePositions(newCarType, newCarDirection));

				if (generatorCar_continueGeneration)
				{
					carManager.CreateCar(generatorCar_x_pos, generatorCar_y_pos, newCarType, newCarDirection, carManager.winParticle);
				}
				else if (generatorCar_Size == 3)
				{
					generatorCar_Size = 2;
					// Three-cell cars that fit in neither orientation are retried at size 2 with
					// one of the first five prefabs, again in both orientations.
					newCarType = carManager.carPrefabs[random.Next(5)];
					yield return StartCoroutine(SetGeneratePositions(newCarType, newCarDirection));
					if (generatorCar_continueGeneration)
					{
						carManager.CreateCar(generatorCar_x_pos, generatorCar_y_pos, newCarType, newCarDirection, carManager.winParticle);
					}
					else
					{
						if (generatorCar_isHorizontal)
						{
							generatorCar_isHorizontal = false;
							newCarDirection = VisibleCar.Directions.Up;
						}
						else
						{
							generatorCar_isHorizontal = true;
							newCarDirection = VisibleCar.Directions.Right;
						}

						yield return StartCoroutine(SetGeneratePositions(newCarType, newCarDirection));

						if (generatorCar_continueGeneration)
						{
							carManager.CreateCar(generatorCar_x_pos, generatorCar_y_pos, newCarType, newCarDirection, carManager.winParticle);
						}
					}
				}

			}
		}//конец тела генерации


		CarManager.solver.LoadingEnd();


		// Shows the step count from the last successful placement.
		ButtonManager.OptStepTextRefresh(CarManager.stepNumber.ToString());

		FieldManager.isThereAnyProcess = false;

		// The finished layout is copied into a fresh SavedCars list.
		CarManager.SavedCars = new List<VisibleCar>();

		foreach (GameCar actGameCar in CarManager.cars)
		{
			VisibleCar newVisibleCar = new VisibleCar(actGameCar.field_x, actGameCar.field_y, actGameCar.CarType, actGameCar.direction);
			CarManager.SavedCars.Add(newVisibleCar);
		}

		isDuringGeneration = false;
	}

	/// <summary>
	/// Reads generatorCar_Size and generatorCar_isHorizontal; the carType and direction arguments
	/// are not used.
	/// </summary>
	IEnumerator SetGeneratePositions(GameObject carType, VisibleCar.Directions direction)
	{
		generatorCar_continueGeneration = true;
		
		possiblePositions = new List<Pos>();
		List<Pos> generatePosArray = new List<Pos>();

		bool[,] barrierMap = FieldManager.BarrierMap(CarManager.cars.Cast<ParentCar>().ToList());

		if (generatorCar_isHorizontal)
		{
			// The bound MapSize - size is the last start column that fits, e.g. on a 6 grid a 2-cell
			// car starts at 0..4.
			for (int i = 0; i <= FieldManager.MapSize - generatorCar_Size; i++)
			{
				for (int j = 0; j < FieldManager.MapSize; j++)
				{
					// Horizontal candidates skip the goal row.
					if (j != FieldManager.GoalFieldY)
					{
						bool isNotBarrierBetween = true;
						for (int k = 0; k < generatorCar_Size && k < FieldManager.MapSize; k++)
						{
							if (barrierMap[i + k, j])
							{
								isNotBarrierBetween = false;
							}
						}
						if (isNotBarrierBetween)
						{
							generatePosArray.Add(new Pos { x = i, y = j });
						}
					}
				}
			}
		}
		else
		{
			for (int i = 0; i < FieldManager.MapSize; i++)
			{
				for (int j = 0; j <= FieldManager.MapSize - generatorCar_Size; j++)
				{
					bool isNotBarrierBetween = true;
					for (int k = 0; k < generatorCar_Size && k < FieldManager.MapSize; k++)
					{
						if (barrierMap[i, j + k])
						{
							isNotBarrierBetween = false;
						}
					}
					if (isNotBarrierBetween)
					{
						generatePosArray.Add(new Pos { x = i, y = j });
					}
				}
			}
		}

		

		// Candidates are solved one after another, each waiting for the previous run, so
		// possiblePositions needs no lock here.
		foreach (var actPos in generatePosArray)
		{
			yield return StartCoroutine(TryPutFromGenerator(actPos.x, actPos.y, generatorCar_Size, generatorCar_isHorizontal));
		}

		// The slot with the largest step count wins, with ties broken at random, and that count is
		// stored in CarManager.stepNumber.
		if (possiblePositions.Count > 0)
		{
			int maxValue = possiblePositions.Max(x => x.value);
			CarManager.stepNumber = maxValue;
			List<Pos> maxValuePositions = possiblePositions.Where(x => x.value == maxValue).ToList();
			Pos pos_chosen = maxValuePositions[random.Next(maxValuePositions.Count())];
			generatorCar_x_pos = pos_chosen.x;
			generatorCar_y_pos = pos_chosen.y;
		}
		else
		{
			generatorCar_continueGeneration = false;
		}
	}

	/// <summary>
	/// Runs SolveWeb on the current cars plus one candidate car at (i, j) and waits for it to
	/// finish.
	/// </summary>
	private IEnumerator TryPutFromGenerator(int i, int j, int size, bool isHorizontal)
	{
		List<SolverCar> newSolverCars = AutoSolver.GameToSolverCar(CarManager.cars);
		SolverCar actGeneratedCar = new SolverCar(i, j, size, false, isHorizontal);
		newSolverCars.Add(actGeneratedCar);

		AutoSolver generatorSolver = new AutoSolver(newSolverCars, carManager);

		yield return StartCoroutine(generatorSolver.SolveWeb(AutoSolver.WhereFrom.mapGenerator));
	}

	/// <summary>
	/// Records the candidate's position and step count unless the count is -1.
	/// </summary>
	public void TryPutFromGeneratorEnd(int stepNumber, SolverCar actCar)
	{
		if (stepNumber != -1)
		{
			possiblePositions.Add(new Pos { x = actCar.field_x, y = actCar.field_y, value = stepNumber });
		}
	}
}
