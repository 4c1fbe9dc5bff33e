/*
 * A car on the board in play or build mode that owns its scene object, shows hover and selection
 * by tinting its material, and animates moves. One hovered, selected, moving and target car are
 * tracked in static fields, so Hover and Click first clear the previous one. GlobalMove starts a
 * move on the selected car, records it in CarManager's step history and sets the timing and
 * velocity. MoveProcess must then run every frame until it clears isThereAMovingCar. The target
 * car's final move drives it off the board and starts the win sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class GameCar : VisibleCar
{
    public GameObject winParticle { get; private set; }
    private static CarManager carManager;
    private bool isSelected;
    public static GameCar selectedCar;
    public static GameCar movingCar { get; private set; }
    public static GameCar targetCar;
    public static GameObject targetCarEntity { get; private set; }
    private bool isHovered;
    private static GameCar hoveredCar;
    private Color BasicColor;
    private Color selectedColor = new Color(0.3f, 0.3f, 0.3f);
    private Color hoverColor = new Color(0.5f, 0.5f, 0.5f);
    private Vector3 moveVector;
    public Vector3 unityPosition { get; private set; }
    public static bool isThereAMovingCar = false;
    private int moveQuantity;
    private static float timeFromStartMove;
    private static float AllMovingTime;
    private static Vector3 startPosition;
    private float moveTimeToGoal = -1;   //сколько нужно весить игроку доехать до выхода от начала движения
    /// <summary>
    /// Makes the rating menu or Exit run only once per final move.
    /// </summary>
    private static bool wasExit;

    /// <summary>
    /// Creating any car resets the shared selection, hover, moving and exit state.
    /// SetPositionAndRotations gives 0 for vertical and 90 for horizontal, and 180 is added for Up
    /// and Right, giving Up 180, Down 0, Left 90 and Right 270.
    /// </summary>
    public GameCar(
        int field_x,
        int field_y,
        GameObject entityPrefab,
        Directions direction,
        GameObject winParticle,
        string carType = null)
    {
        carManager = GameObject.Find("Cars").GetComponent<CarManager>();
        if (carType == null)
        {
            CarType = CarManager.carTypeDictionary.FirstOrDefault(x => x.Value == entityPrefab).Key;
        }
        else
        {
            CarType = carType;
        }
        isThereAMovingCar = false;
        moveTimeToGoal = -1;
        this.field_x = field_x;
        this.field_y = field_y;
        this.direction = direction;
        wasExit = false;

        selectedCar = null;
        isSelected = false;
        hoveredCar = null;
        movingCar = null;

        if (direction == Directions.Left || direction == Directions.Right)
            isHorizontal = true;
        else
        {
            isHorizontal = false;
        }
        {
            Vector3 pos = new Vector3(0, 0, 0);
            int rotation = 0;

            SetPositionAndRotations(entityPrefab, ref pos, ref rotation);

            if (direction == Directions.Up || direction == Directions.Right) rotation += 180;

            Entity = Instantiate(entityPrefab, pos, Quaternion.Euler(0, rotation, 0));
            unityPosition = pos;
        }
        {
            Renderer entityRenderer = Entity.GetComponent<Renderer>();
            // Original tint, restored when hover and selection end.
            BasicColor = entityRenderer.material.color;
        }
        // A horizontal car on the goal row becomes the target, and its win particle stays hidden
        // until it reaches the exit.
        if (isHorizontal && this.field_y == FieldManager.GoalFieldY)
        {
            isTarget = true;
            targetCar = this;
            targetCarEntity = Entity;
            winParticle.SetActive(false);
            this.winParticle = winParticle;
        }
        if (isHorizontal)
        {
            globPos = field_x;
        }
        else
        {
            globPos = field_y;
        }
    }

    /// <summary>
    /// A click on this car's object toggles selection: it selects and returns true if the car was
    /// unselected, otherwise it clears the selection and returns false.
    /// </summary>
    public bool ClickDecide(
        GameObject CheckNode,
        List<GameCar> cars)
    {
        if (Entity.transform.Equals(CheckNode.transform))
        {
            if (!isSelected)
            {
                AllSelectDelete();
                Click(cars);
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

    /// <summary>
    /// Returns true only when the pointer newly enters this car; staying over it returns false.
    /// </summary>
    public bool HoverDecide(GameObject CheckNode)
    {
        if (Entity.transform.Equals(CheckNode.transform))
        {

            if (!isHovered)
            {
                AllHoverDelete();
                Hover();
                return true;
            }
        }
        else
        {
            return false;
        }
        return false;
    }

    private void Click(List<GameCar> cars)
    {
        Entity.GetComponent<Renderer>().material.color = selectedColor;
        isSelected = true;
        selectedCar = this;
        if (CarManager.IsBuildMode)
            BuilderManager.CarClick(this);
        else
            FieldManager.CarClickStart(this, cars);
    }

    ///solver click
    public void SolverClick(List<GameCar> cars)
    {
        // Selects without changing the tint, after clearing hover and selection, so GlobalMove can
        // act on this car.
        AllHoverDelete();
        AllSelectDelete();
        isSelected = true;
        selectedCar = this;
    }


    private void Hover()
    {
        // The selection tint wins over the hover tint.
        if (!isSelected)
            Entity.GetComponent<Renderer>().material.color = hoverColor;
        isHovered = true;
        hoveredCar = this;
    }

    public static void AllSelectDelete()
    {
        if (selectedCar != null)
        {
            selectedCar.ElementSelectDelete();
            selectedCar = null;
        }
    }

    public static void AllHoverDelete()
    {
        if (hoveredCar != null)
        {
            hoveredCar.ElementHoverDelete();
            hoveredCar = null;
        }
    }

    private void ElementSelectDelete()
    {
        Renderer entityRenderer = Entity.GetComponent<Renderer>();
        // A car still under the pointer goes back to the hover tint, not the base color.
        if (isHovered) entityRenderer.material.color = hoverColor;
        else entityRenderer.material.color = BasicColor;
        isSelected = false;
    }

    private void ElementHoverDelete()
    {
        if (!isSelected)
            Entity.GetComponent<Renderer>().material.color = BasicColor;
        isHovered = false;
    }

    /// <summary>
    /// Acts on selectedCar, which must be set. Timer and start position are reset because
    /// ElementMoveOneStep computes each frame from them.
    /// </summary>
    public static void GlobalMove(
        int target_x,
        int target_y,
        bool isGoalField = false,
        bool isUndoOrRedo = false)
    {
        timeFromStartMove = 0;
        startPosition = selectedCar.unityPosition;

        FieldManager.RemoveAllFieldClickable();
        Field.AllSelectDelete();

        if (!isGoalField)
        {
            selectedCar.ElementMoveStart(target_x, target_y, isUndoOrRedo);
        }
        else
        {
            selectedCar.ElementFinalMoveStart();
        }
    }

    /// <summary>
    /// A backward move measures from the near end and a forward move from the far end. Example: a
    /// horizontal car of size 2 at x=1 (cells 1 and 2) sent to x=4 moves 2 cells to x=3. step_from
    /// is the end opposite the travel direction (here cell 1).
    /// </summary>
    private void ElementMoveStart(
        int target_x,
        int target_y,
        bool isUndoOrRedo = false)
    {
        movingCar = selectedCar;

        int move_x, move_y;
        int moveLength;
        int carField_x, carField_y;

        if (isHorizontal)
        {
            move_y = 0;
            carField_y = field_y;
            if (target_x < field_x)
            {
                move_x = target_x - field_x;
                carField_x = field_x + size - 1;
            }
            else
            {
                move_x = target_x - (field_x + size - 1);
                carField_x = field_x;
            }
            moveLength = Math.Abs(move_x);
        }
        else
        {
            move_x = 0;
            carField_x = field_x;
            if (target_y < field_y)
            {
                move_y = target_y - field_y;
                carField_y = field_y + size - 1;
            }
            else
            {
                move_y = target_y - (field_y + size - 1);
                carField_y = field_y;
            }
            moveLength = Math.Abs(move_y);
        }

        field_x += move_x;
        field_y += move_y;
        // Undo and redo replay history without adding to it. A new move drops every step after the
        // current one before appending, so pending redo steps are lost.
        if (!isUndoOrRedo)
        {
            int totalLength = CarManager.takenSteps.Count;
            for (int i = CarManager.actStepNumberInQue + 1; i < totalLength; i++)
            {
                CarManager.takenSteps.RemoveAt(CarManager.actStepNumberInQue + 1);
            }
            CarManager.actStepNumberInQue++;
            CarManager.takenSteps.Add(new Step()
            {
                car = selectedCar,
                step_from = FieldManager.FindField(carField_x, carField_y),
                step_to = FieldManager.FindField(target_x, target_y)
            });
        }
        ButtonManager.PlayerStepTextRefresh(false);
        isThereAMovingCar = true;
        FieldManager.isThereAnyProcess = true;


        // Duration is (7·length + 5)/35 s, so 2 cells take 19/35 ≈ 0.54 s. moveVector is a
        // velocity per second that covers move·fieldSize in exactly that time.
        int moveSpeed = 7;
        moveQuantity = moveSpeed * moveLength + 5;
        AllMovingTime = moveQuantity / 35f;

        moveVector = new Vector3(move_x * fieldSize / AllMovingTime, 0f, move_y * fieldSize / AllMovingTime);
    }

    /// <summary>
    /// Drives the target car in +x toward the exit. The step is added without a destination and
    /// does not advance actStepNumberInQue.
    /// </summary>
    public void ElementFinalMoveStart()
    {
        movingCar = selectedCar;

        int onOneStepMoveSpeed = 20;
        // Example: mapSize 6, field_x 3, size 2 gives 6 - 3 - 2 + 1 = 2.
        int endMargin = mapSize - field_x - size + 1;

        CarManager.takenSteps.Add(new Step()
        {
            car = selectedCar,
            step_from = FieldManager.FindField(field_x, field_y)
        });
        ButtonManager.PlayerStepTextRefresh(true);


        // At 15/35 s per cell, moveTimeToGoal is when endMargin cells are covered (2 cells ≈ 0.86
        // s). The whole drive covers 20 cells in 300/35 ≈ 8.6 s.
        int clockLag = 15;
        moveTimeToGoal = clockLag * endMargin / 35f;
        isThereAMovingCar = true;

        FieldManager.isThereAnyProcess = true;

        moveQuantity = clockLag * onOneStepMoveSpeed;
        AllMovingTime = moveQuantity / 35f;

        moveVector = new Vector3(onOneStepMoveSpeed * fieldSize / AllMovingTime, 0f, 0);
    }

    /// <summary>
    /// In an ordinary move the last frame is clamped to the end time and the shared state is
    /// cleared. The final move has no clamp: win effects start at moveTimeToGoal, and 3.5 s later
    /// the level ends once.
    /// </summary>
    public void MoveProcess()
    {
        timeFromStartMove += Time.deltaTime;
        if (moveTimeToGoal == -1)
        {
            if (timeFromStartMove >= AllMovingTime)
            {
                // The last frame places the car exactly on its end point.
                timeFromStartMove = AllMovingTime;
                ElementMoveOneStep(moveVector);
                isThereAMovingCar = false;
                isSelected = false;
                selectedCar = null;
                FieldManager.isThereAnyProcess = false;
                movingCar = null;
                return;
            }
        }
        ElementMoveOneStep(moveVector);

        if (moveTimeToGoal != -1)
        {
            if (timeFromStartMove >= moveTimeToGoal)
            {
                winParticle.SetActive(true);
                CarManager.winAnimation();

            }


            if ((timeFromStartMove >= moveTimeToGoal + 3.5f) && wasExit == false)
            {
                wasExit = true;
                // Server levels show the rating menu instead of exiting.
                if (CarManager.isServerLevel)
                {
                    carManager.RatingMenuAppear();
                }
                else
                {
                    CarManager.Exit(true);
                }
            }
        }
    }
    /// <summary>
    /// Position comes from the start point and elapsed time, not from per-frame steps, so frame
    /// timing does not add up drift.
    /// </summary>
    public void ElementMoveOneStep(Vector3 moveVector)
    {
        unityPosition = startPosition + timeFromStartMove * moveVector;

        Entity.transform.position = unityPosition;
    }

    public void TargetCarDelete()
    {
        targetCar = null;
        isTarget = false;
    }

    /// <summary>
    /// A deleted target clears the shared target. The shared selection and hover are also cleared,
    /// whichever car holds them.
    /// </summary>
    public override void Delete()
    {
        if (isTarget)
            targetCar = null;

        isSelected = false;
        isHovered = false;
        AllSelectDelete();
        AllHoverDelete();

        base.Delete();
    }
}
