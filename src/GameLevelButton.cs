/*
 * Runs one level-select button. Each button is shown in one of three states, based on the stored
 * highest unlocked level: completed (pipe shown, no padlock), current, or locked (padlock shown,
 * image near-invisible, not interactable). Win advances and saves that level and arms doesOpen, so
 * the next Initialize of the newly current button plays an unlock animation instead of just hiding
 * the padlock. In that animation, three combination wheels turn one after another through
 * TimerManager callbacks. FixedUpdate then raises the shackle, swings it and drops the padlock,
 * with each stage chosen by openState and ended by a timer.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System.IO;
using System;
using TMPro;

public class GameLevelButton : LevelButtonClass, IPointerDownHandler
{
    /// <summary>
    /// Shared by all buttons, set by LevelSetFromFile and each Initialize; Win uses the one set last.
    /// </summary>
    private static MainMenu mainMenu;

    private bool locked;
    private bool isHovered;

    private GameObject Padlock, openItem, Pipe;

    private int openState;

    private float timeFromStartMove;
    private float startRotation;
    private Vector3 startPosition;
    private float angle, turnAll, r;
    /// <summary>
    /// Vertical factor of the fall; it drops by 0.2 each fall step and nothing here resets it, so
    /// it carries over if a fall runs again.
    /// </summary>
    private float v_fall = 2;

    private System.Random random = new System.Random();

    /// <summary>
    /// Set by Win only when the newest level was just beaten; Initialize reads it to choose the
    /// animated unlock over an instant one, and Exit clears it.
    /// </summary>
    private static bool doesOpen;

    public static int actLevel { get; private set; }

    private enum States { locked, normal, completed };
    private States state;

    private void FixedUpdate()
    {
        switch (openState)
        {
            case 0: break;
            case 4: GoUpOneStep(); break;
            case 5: LockRotateOneStep(); break;
            case 6: FallOneStep(); break;
        }
    }
    /// <summary>
    /// Beating an older level leaves actLevel alone and clears doesOpen. Example: with actLevel 3,
    /// Win(3) makes it 4, saves "4" and arms the unlock for button 4, while Win(2) changes nothing
    /// saved.
    /// </summary>
    public static void Win(int level)
    {
        if (level == actLevel)
        {
            actLevel++;

            // WebGL builds save through the main menu's WebStorage under key actLevel; other
            // platforms write the number as text to levelState.txt, the same places
            // LevelSetFromFile reads.
            if (Application.platform == RuntimePlatform.WebGLPlayer)
                mainMenu.storage.SaveData("actLevel",actLevel.ToString());
            else
                File.WriteAllText(Path.Combine(Application.persistentDataPath, "levelState.txt"),actLevel.ToString());

            doesOpen = true;
        }
        else
            doesOpen = false;
    }

    public static void Exit()
    {
        doesOpen = false;
    }

    public static void LevelSetFromFile()
    {
        // Loads only while actLevel is still 0, so later calls in the same run keep the in-memory
        // value, including any rise from Win.
        if (actLevel == 0)
        {
            if (Application.platform == RuntimePlatform.WebGLPlayer)
            {
                mainMenu = GameObject.Find("Canvas").transform.Find("Main Menu").GetComponent<MainMenu>();
                string levelid = mainMenu.storage.LoadData("actLevel");

                // No saved value means level 1. A saved "5" makes buttons 1–4 completed, 5 current
                // and the rest locked.
                if (string.IsNullOrEmpty(levelid))
                    actLevel = 1;
                else
                    actLevel = int.Parse(levelid);
            }
            else
            {
                if (File.Exists(Path.Combine(Application.persistentDataPath, "levelState.txt")))
                    actLevel = int.Parse(File.ReadAllText(Path.Combine(Application.persistentDataPath, "levelState.txt")));
                else
                    actLevel = 1;
            }
        }
    }

    private void BrightSet(GameObject Object, float intensity)
    {
        Color glowColor = Color.white; // Az objektum világítási színe
        Renderer objectRenderer = Object.GetComponent<Renderer>();

        if (objectRenderer != null)
        {
            Material mat = objectRenderer.material;
            mat.EnableKeyword("_EMISSION");
            mat.SetColor("_EmissionColor", glowColor * intensity);
        }
    }

    private void BrightSetLock()
    {
        Padlock.layer = LayerMask.NameToLayer("Highlight");
        transform.Find("Lock").transform.Find("Candado_Gancho").gameObject.layer = LayerMask.NameToLayer("Highlight");
        transform.Find("Lock").transform.Find("Candado_Cuerpo").gameObject.layer = LayerMask.NameToLayer("Highlight");
        transform.Find("Lock").transform.Find("Rueda_Numeros2").gameObject.layer = LayerMask.NameToLayer("Highlight");
        transform.Find("Lock").transform.Find("Rueda_Numeros2.001").gameObject.layer = LayerMask.NameToLayer("Highlight");
        transform.Find("Lock").transform.Find("Rueda_Numeros2.002").gameObject.layer = LayerMask.NameToLayer("Highlight");
    }

    private void OpenStart()
    {
        openItem = transform?.Find("Lock")?.transform.Find("Candado_Gancho")?.gameObject;
        BrightSetLock();
        if (openItem != null)
            StartCombinationRotate_1();
    }

    /// <summary>
    /// Turns one wheel on timer ticks and calls action when the timer ends; the local angle and r
    /// shadow the fields, so a wheel turn leaves the shackle-swing values alone.
    /// </summary>
    private void CombinationRotateProcess(GameObject Combination, Action action)
    {
        timeFromStartMove = 0;

        // The wheel's yaw in degrees is the base the turn adds to.
        startRotation = Combination.transform.rotation.eulerAngles.y;
        float angle = 0;
        float r = 2.7f;

        int turnPerRound = 3;
        Vector3 originalPosition = Combination.transform.position;

        // The third argument, random.Next(15, 30), is a value from 15 to 29, so the wheels' timers
        // vary from run to run.
        TimerManager.active.AddTimer(0.01f, () =>
        {
            timeFromStartMove += Time.deltaTime;

            // Rate is 3 / 0.01 / 1.5 = 200 degrees per second, so after 0.15 s the wheel has
            // turned 30 degrees.
            angle = turnPerRound * timeFromStartMove / 0.01f / 1.5f;
            Combination.transform.rotation = Quaternion.Euler(0, startRotation + angle, 0);

            // Moves the wheel on a circle of radius 2.7 so it turns about a pivot beside it: the
            // offset is zero at 0 degrees and (-2.7, 0, -2.7) at 90.
            Combination.transform.position = originalPosition + new Vector3(-(r - r * Mathf.Cos(angle * Mathf.Deg2Rad)), 0,
                                            -(Mathf.Sin(angle * Mathf.Deg2Rad) * r));
        }
        , random.Next(15, 30), action);
    }


    /// <summary>
    /// First of three wheel turns; each glows while turning, goes dark in its completion action and
    /// starts the next, and the last one hands over to StartGoUp.
    /// </summary>
    private void StartCombinationRotate_1()
    {
        GameObject Combination = transform?.Find("Lock")?.transform.Find("Rueda_Numeros2.002")?.gameObject;
        BrightSet(Combination, 0.6f);

        openState = 1;

        CombinationRotateProcess(Combination, () =>
        {
            StartCombinationRotate_2();
            BrightSet(Combination, 0);
        });

    }
    private void StartCombinationRotate_2()
    {
        GameObject Combination = transform?.Find("Lock")?.transform.Find("Rueda_Numeros2.001")?.gameObject;
        BrightSet(Combination, 0.6f);

        openState = 1;

        CombinationRotateProcess(Combination, () =>
        {
            StartCombinationRotate_3();
            BrightSet(Combination, 0);
        });

    }
    private void StartCombinationRotate_3()
    {
        GameObject Combination = transform?.Find("Lock")?.transform.Find("Rueda_Numeros2")?.gameObject;
        BrightSet(Combination, 0.6f);

        openState = 3;

        CombinationRotateProcess(Combination, () =>
        {
            StartGoUp();
            BrightSet(Combination, 0);
        });

    }

    /// <summary>
    /// Stage 4 runs 0.3 s, lifting the shackle 5 units, then FixedUpdate idles for a 0.1 s pause;
    /// the timers nest so the pause starts only after the rise ends.
    /// </summary>
    private void StartGoUp()
    {
        timeFromStartMove = 0;
        startPosition = openItem.transform.position;
        openState = 4;

        TimerManager.active.AddTimer(0.3f, () =>
        {
            openState = 0;

            TimerManager.active.AddTimer(0.1f, () =>
            {
                StartLockRotate();
            });
        });
    }
    private void GoUpOneStep()
    {
        timeFromStartMove += Time.deltaTime;
        openItem.transform.position = startPosition + timeFromStartMove / 0.3f * new Vector3(0, 5, 0);
    }
    private void StartLockRotate()
    {
        timeFromStartMove = 0;

        startRotation = openItem.transform.rotation.eulerAngles.y;
        angle = 0;
        r = 1.765f;
        startPosition = openItem.transform.position;

        turnAll = -180;

        openState = 5;

        TimerManager.active.AddTimer(0.6f, () =>
        {
            openState = 0;

            TimerManager.active.AddTimer(0.1f, () =>
            {
                StartFall();
            });
        });

    }

    private void LockRotateOneStep()
    {
        timeFromStartMove += Time.deltaTime;

        angle = turnAll * timeFromStartMove / 0.6f;
        openItem.transform.rotation = Quaternion.Euler(0, startRotation + angle, 0);

        // Orbits a pivot 1.765 along x over a -180 degree sweep in 0.6 s: at -90 the offset is
        // (1.765, 0, -1.765), at -180 it is (3.53, 0, 0).
        openItem.transform.position = startPosition + new Vector3(r - r * Mathf.Cos(angle * Mathf.Deg2Rad), 0,
                                        Mathf.Sin(angle * Mathf.Deg2Rad) * r);
    }

    private void StartFall()
    {
        timeFromStartMove = 0;

        // EndOpen runs 0.1 s into the fall, so the button unlocks while the padlock is still
        // dropping; the fall stage stops after 1 s.
        TimerManager.active.AddTimer(0.1f, () =>
        {
            EndOpen();
        });

        openState = 6;
        startPosition = Padlock.transform.position;
        TimerManager.active.AddTimer(1, () =>
        {
            openState = 0;
        });

   }

    private void FallOneStep()
    {
        timeFromStartMove += Time.deltaTime;

        // startPosition holds the padlock's position from StartFall, so the padlock falls from
        // where it stands.
        Padlock.transform.position = startPosition + Mathf.Pow(timeFromStartMove / 0.1f, 2) * new Vector3(1, v_fall, 0);

        // With v_fall starting at 2, the y term points up for about the first 10 steps and down
        // after, while x drifts by the squared time factor, which is 25 at 0.5 s.
        v_fall -= 0.2f;
    }

    /// <summary>
    /// The button becomes interactable here only if the pointer is already over it; otherwise it
    /// stays as Initialize left it until a pointer handler changes it.
    /// </summary>
    private void EndOpen()
    {
        state = States.normal;

        locked = false;
        button.image.color = button.colors.normalColor;

        if (isHovered)
        {
            button.image.color = button.colors.highlightedColor;
            button.interactable = true;
        }
    }

    /// <summary>
    /// Must run after actLevel is loaded, since each branch compares buttonNumber with it; it also
    /// refreshes the shared mainMenu reference and writes the number into the Text child.
    /// </summary>
    public override void Initialize(Button inputButton)
    {
        mainMenu = GameObject.Find("Canvas").transform.Find("Main Menu").GetComponent<MainMenu>();
        transform.Find("Text").GetComponent<TextMeshProUGUI>().text = buttonNumber.ToString();

        base.Initialize(inputButton);

        Padlock = transform?.Find("Lock")?.gameObject;
        Pipe = transform?.Find("Pipe")?.gameObject;

        if (buttonNumber < actLevel)
        {
            state = States.completed;
            Pipe.SetActive(true);

            locked = false;
            Padlock?.SetActive(false);
        }
        else if (buttonNumber == actLevel)
        {
            state = States.normal;
            Pipe.SetActive(false);

            if (doesOpen)
            {
                locked = true;
                Lock();
                button.interactable = false;
                OpenStart();
            }
            else
            {
                locked = false;
                Padlock?.SetActive(false);
            }
        }
        else
        {
            state = States.locked;
            Pipe.SetActive(false);

            locked = true;
            Lock();
            button.interactable = false;
        }
    }

    /// <summary>
    /// Skips the animation for the current button: clears the lock, restores the normal colour and
    /// hides the padlock, without touching interactable; other states are unaffected.
    /// </summary>
    public void QuickUnLock()
    {
        if (state == States.normal)
        {
            locked = false;
            button.image.color = button.colors.normalColor;
            Padlock?.SetActive(false);
        }
    }

    private void Lock()
    {
        Padlock?.SetActive(true);
        LockColor();
    }

    /// <summary>
    /// Normal colour at alpha 0.01 leaves a locked button's image almost invisible behind the
    /// padlock; the value also lands in the shared color field.
    /// </summary>
    private void LockColor()
    {
        color = button.colors.normalColor;
        color.a = 0.01f;
        button.image.color = color;
    }

    /// <summary>
    /// Hover is recorded even on locked buttons so EndOpen can tell the pointer is already there;
    /// only completed buttons run the base hover and grey the pipe.
    /// </summary>
    public override void OnPointerEnter(PointerEventData eventData)
    {
        isHovered = true;
        if (!locked)
        {
            SetClickable();

            if (state == States.completed)
            {
                base.OnPointerEnter(eventData);

                Pipe.GetComponent<Image>().color = new Color(100/255f, 100/255f, 100/255f);
            }
        }
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        if (state == States.completed)
        {
            Pipe.GetComponent<Image>().color = new Color(50/255f, 50/255f, 50/255f);
        }
    }

    /// <summary>
    /// For completed buttons, base.OnPointerExit refreshes color to the opaque normal colour before
    /// the pipe takes it, so that order matters.
    /// </summary>
    public override void OnPointerExit(PointerEventData eventData)
    {
        isHovered = false;
        ResetButtonState();

        if (locked)
            LockColor();

        else if (state == States.completed)
        {
            base.OnPointerExit(eventData);

            Pipe.GetComponent<Image>().color = color;
        }
    }

}
