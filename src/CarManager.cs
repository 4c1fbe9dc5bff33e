/*
 * Runs one level scene of a car-moving puzzle. Static Set*Level methods record which level to
 * play: generated, server, built-in or the player's own, and whether build mode is on. Init, on
 * the new scene, reads those flags and places cars from a grid of tab-separated "type-direction"
 * cells. Undo and Redo walk a static step history. Solve and level generation run as coroutines on
 * WebGL and in the Windows editor, and as background tasks elsewhere, and Restart and Exit await
 * those tasks before reloading a scene. Save writes the same grid to a local file, browser storage
 * or the server, and server errors appear in an OK menu.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using UnityEngine.Networking;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using static VisibleCar;
using AssemblyCSharp;



/// <summary>
/// Most of the level state is static, so it survives SceneManager.LoadScene, while instance fields
/// such as the menus, generators and storage are rebuilt by Init on each load.
/// </summary>
public class CarManager : MonoBehaviour
{
    // Az 1. autó prefabja. (A betöltéshez szükséges inspectorban a kívánt prefabra állítani.)
    [SerializeField]
    private GameObject car1Prefab;

    // A piros autó prefabja. (A betöltéshez szükséges inspectorban a kívánt prefabra állítani.)
    [SerializeField]
    public GameObject car2Prefab;

    // A 3. autó prefabja. (A betöltéshez szükséges inspectorban a kívánt prefabra állítani.)
    [SerializeField]
    private GameObject car3Prefab;

    // A 4. autó prefabja. (A betöltéshez szükséges inspectorban a kívánt prefabra állítani.)
    [SerializeField]
    private GameObject car4Prefab;

    // Az 5. autó prefabja. (A betöltéshez szükséges inspectorban a kívánt prefabra állítani.)
    [SerializeField]
    private GameObject car5Prefab;

    // A 6. autó prefabja. (A betöltéshez szükséges inspectorban a kívánt prefabra állítani.)
    [SerializeField]
    private GameObject car6Prefab;

    // A busz prefabja. (A betöltéshez szükséges inspectorban a kívánt prefabra állítani.)
    [SerializeField]
    private GameObject bus1Prefab;

    // A busz prefabja. (A betöltéshez szükséges inspectorban a kívánt prefabra állítani.)
    [SerializeField]
    private GameObject bus2Prefab;

    // A busz prefabja. (A betöltéshez szükséges inspectorban a kívánt prefabra állítani.)
    [SerializeField]
    private GameObject bus3Prefab;

    // A győzelemkor a célautót követő részecske. (A betöltéshez szükséges inspectorban a kívánt prefabra állítani.)
    [SerializeField]
    public GameObject winParticle;

	// A solver gondolkozásánál a várakozást mutató ikon.
	[SerializeField]
	public GameObject loadingIcon;

	/// <summary>
	/// Together with actStepNumberInQue this is a history cursor: entries up to that index are
	/// applied, and any later ones can be redone.
	/// </summary>
	public static List<Step> takenSteps = new List<Step>();
	/// <summary>
	/// Holds the desktop background runs of the solver and generator, so Restart and Exit can await
	/// all of them before changing scene.
	/// </summary>
	static List<Task> tasks = new List<Task>();

	/// <summary>
	/// Set by winAnimation and reset in Init; while true, MainCycle keeps the win particle on the
	/// target car.
	/// </summary>
	static bool isWon;
	LoadingScript loadingScript;
	/// <summary>
	/// -1 means no step has been applied yet; otherwise it is the index of the last applied entry
	/// in takenSteps.
	/// </summary>
	public static int actStepNumberInQue;
	public static string FileName;
	static string LevelName;
	public static bool isServerLevel;
	/// <summary>
	/// Metadata of the level opened from the server: its Id and Name are reused by PUT saves, its
	/// StepNumber is shown as the optimum, and its OwnerName decides whether rating is offered.
	/// </summary>
	static LevelToListViewModel serverLevel;
	static int level;
	/// <summary>
	/// The starting layout of a generated level; StartGeneratedLevel replays it and Save writes it
	/// in place of the live cars.
	/// </summary>
	public static List<VisibleCar> SavedCars;


    // A prefedek listája.
    public List<GameObject> carPrefabs { get; private set; }

    // Minden autó típusát a hozzá tartozó prefabhoz rendeli.
    public static Dictionary<string, GameObject> carTypeDictionary { get; private set; }

    public WebStorage storage { get; private set; }

	public DesktopGenerator desktopGenerator { get; private set; }

	public WebGenerator webGenerator { get; private set; }

	public static bool IsBuildMode { get; set; }

	public static bool isEmpty { get; private set; }

	public static bool isGenerated { get; private set; }

	public static bool GenerateNew { get; private set; }

	/// <summary>
	/// Set to true just before Restart or Exit awaits the background tasks, and reset to false by
	/// Init on the next scene.
	/// </summary>
	public static bool killTasks { get; private set; }

    // Beállítja a menüket, létrehozza a solver és a generátorok példányait, majd betölti a kiválasztott pályát (generált, szerveres, beépített vagy saját). Üres saját pályánál csak a pálya neve jelenik meg.
    public void Init()
	{
        // Clears timers left over from the previous scene, because TimerManager.active is shared
        // across loads.
        TimerManager.active.DeleteAll();
        storage = gameObject.AddComponent<WebStorage>();
		// Starts an empty history cursor; Restart and Exit clear takenSteps, so -1 matches an
		// empty list.
		actStepNumberInQue = -1;

        saveMenu = GameObject.Find("Canvas").transform.Find("PlayButtons").transform.Find("Save_menu").gameObject;
        // The position is read before SaveMenuDisAppear moves the menu away, so SaveMenuAppear can
        // later restore it.
        saveMenuPos = saveMenu.transform.position;
        SaveMenuDisAppear();

        okMenu = GameObject.Find("Canvas").transform.Find("OkMenu").gameObject;
        // Same pattern as the save menu: remember the visible position, then park the menu.
        okMenuPos = okMenu.transform.position;
        OkMenuDisAppear();


        killTasks = false;

        FillDictionaries();
		ButtonManager.PlayerStepTextRefresh(false);

		isWon = false;
		cars = new List<GameCar>();
		GameCar.targetCar = null;

		// The solver starts from the still-empty car list; Solve calls Refresh with the placed
		// cars before each full solve.
		solver = new AutoSolver(AutoSolver.GameToSolverCar(cars), this);

		desktopGenerator = new DesktopGenerator(this);

		webGenerator = gameObject.AddComponent<WebGenerator>();
		webGenerator.Init(this);

		loadingScript = new LoadingScript();

		// Parks the loading icon at a fixed far position until the solver needs it.
		loadingIcon.transform.position = new Vector3(15000, 15000, 0);


        ratingMenu = GameObject.Find("Canvas").transform.Find("RatingMenu").gameObject;
        ratingMenuPos = ratingMenu.transform.position;
        // Skip is excluded, so HoverStart only recolors the star buttons, each of which must carry
        // a StarButton component.
        ratingButtonArray = ratingMenu.GetComponentsInChildren<Button>(true).Where(x => x.name != "Skip").ToArray();
        ratingMenu.transform.position = new Vector3(0, 3000, 0);


        solver.Init(ref loadingIcon);

		// Non-generated branches null SavedCars, because only generated levels read it.
		if (!isMyLevel)
		{
			if (isGenerated)
			{
				StartGeneratedLevel();
            }
            else if (isServerLevel)
            {
                StartServerLevel();
            }
            else
			{
				SavedCars = null;
				StartBuiltInLevel();
			}
		}
		else
		{
			SavedCars = null;
			if (!isEmpty)
			{
				StartMyLevel();
			}
			else
			{
				// An empty own level places no cars; only its name is shown, and build mode then
				// starts on a blank field.
				ButtonManager.LevelNameTextRefresh(LevelName);
			}
		}

		if (IsBuildMode) { BuilderManager.Start(); }
		else ButtonManager.LoadPlayButtons();
	}


	/// <summary>
	/// Does nothing while another process holds the field, or when the cursor is -1.
	/// </summary>
	public void Undo()
	{
		if (FieldManager.isThereAnyProcess == false)
		{
			solver.isSolverStep = false;


			if (actStepNumberInQue == -1)
			{
				return;
			}
			// Reads the step, then moves the cursor back. Example: with 3 steps and the cursor at
			// 2, step 2 is undone and the cursor becomes 1.
			var actStep = takenSteps[actStepNumberInQue];
			actStepNumberInQue--;
			// Finds the game car whose position and orientation match the car recorded in the
			// step, selects it through SolverClick, then moves it back to step_from.
			var gameCar = cars.FirstOrDefault((x) => x.field_x == actStep.car.field_x && x.field_y == actStep.car.field_y && x.isHorizontal == actStep.car.isHorizontal);
			gameCar.SolverClick(cars);
			GameCar.GlobalMove(actStep.step_from.field_x, actStep.step_from.field_y,false,true);
		}
	}
	public void Redo()
	{
		if (FieldManager.isThereAnyProcess == false)
		{
			solver.isSolverStep = false;

			// Stops when the cursor already points at the last entry. Example: with 3 steps, Redo
			// works only while the cursor is 1 or less.
			if (actStepNumberInQue >= takenSteps.Count - 1)
			{
				return;
			}
			// The cursor moves first, so Redo replays the entry just after the last applied one,
			// towards its step_to square.
			actStepNumberInQue++;
			var actStep = takenSteps[actStepNumberInQue];
			var gameCar = cars.FirstOrDefault((x) => x.field_x == actStep.car.field_x && x.field_y == actStep.car.field_y && x.isHorizontal == actStep.car.isHorizontal);
			gameCar.SolverClick(cars);
			GameCar.GlobalMove(actStep.step_to.field_x, actStep.step_to.field_y,false,true);

		}
	}
	/// <summary>
	/// Flags the background tasks to stop and waits for them, then clears the history and reloads
	/// the Game scene.
	/// </summary>
	public async void Restart(bool regenerate = false)
	{
		killTasks = true;
		await Task.WhenAll(tasks.ToList());

		TimerManager.active.DeleteAll();
		takenSteps.Clear();
		actStepNumberInQue = -1;
		SceneManager.LoadScene("Game");
		if (isMyLevel)
		{
			// The Set* calls run after LoadScene is requested, so the reloaded scene's Init reads
			// the same level choice. For a generated level, regenerate=false replays SavedCars and
			// true builds a new layout.
			SetMyLevel(FileName, LevelName, level);
		}
		else
		{
			if (isGenerated)
			{
                SetGenerateLevel(regenerate);
                
			}
            else if(isServerLevel)
			{
				SetServerLevel(serverLevel, serverLevelContent, IsBuildMode);
			}
			else
			{
				SetBuiltInLevel(level);
			}
		}
	}
	/// <summary>
	/// Static, so it can be called without an instance, for example from the rating flow.
	/// </summary>
	public static async void Exit(bool win)
	{
        Menu.isInitedPositions = false;

		// Only desktop runs use background tasks, so WebGL skips the wait.
		if (Application.platform != RuntimePlatform.WebGLPlayer)
		{
			killTasks = true;
			await Task.WhenAll(tasks.ToList());
		}


		takenSteps.Clear();
		TimerManager.active.DeleteAll();
		SceneManager.LoadScene("Menu 3D");
		// Returns to the menu that lists the kind of level just played.
		if (isMyLevel) { Menu.actMenu = Menu.Menus.mMaps; }
		else
		{
			if (isGenerated) { Menu.actMenu = Menu.Menus.main; }
			else if (isServerLevel) { Menu.actMenu = Menu.Menus.serverMaps; }
			else { Menu.actMenu = Menu.Menus.level; }
		}
		// Only built-in levels record a win on their level button; every other exit uses the plain
		// Exit.
		if (win && !isMyLevel && !isGenerated && !isServerLevel) { GameLevelButton.Win(level); }
		else { GameLevelButton.Exit(); }
	}

	public void FixedUpdate()
	{
		// The moving car is advanced here only while the solver is not running, so player moves
		// and solver moves do not drive it at the same time.
		if (solver.inProcess == false&&GameCar.isThereAMovingCar) { GameCar.movingCar.MoveProcess(); }
	}

	public void MainCycle()
	{
		if (isWon) { winParticle.transform.position = GameCar.targetCarEntity.transform.position; }
	}

	/// <summary>
	/// A first call runs a full solve from the current cars. While isSolverStep stays true, later
	/// calls only advance one solution step. Undo and Redo set it to false, which forces a new
	/// solve.
	/// </summary>
	public async void Solve(AutoSolver.WhereFrom whereFrom = AutoSolver.WhereFrom.basic)
	{
		// exitSaver requests run even while another field process is active.
		if (FieldManager.isThereAnyProcess == false || whereFrom == AutoSolver.WhereFrom.exitSaver)
		{
			if (solver.isSolverStep == false)
			{
				solver.Refresh(AutoSolver.GameToSolverCar(cars));
				// The icon is looked up again by name, because the serialized reference may point
				// to an object from an earlier scene.
				loadingIcon = GameObject.Find("LoadingIcon");
				solver.Init(ref loadingIcon);
                if (Application.platform == RuntimePlatform.WebGLPlayer || Application.platform == RuntimePlatform.WindowsEditor)
                {
                    // Coroutines keep the search on Unity's main thread on these platforms.
                    StartCoroutine(solver.SolveWeb(whereFrom));
                }
                else
                {
                    var task = Task.Run(() =>
                    {
                        solver.Solve(whereFrom);
                    });
                    // Stored so Restart and Exit can await the task before the scene changes.
                    tasks.Add(task);
                }
				
			}
			else
			{
				solver.Step();
			}

		}
	}



    public static void winAnimation()
    {
        isWon = true;
    }


    /// <summary>
    /// Only records the choice; StartGeneratedLevel acts on it when the next scene's Init runs.
    /// </summary>
    public static void SetGenerateLevel(bool generateNew = true)
    {
        isServerLevel = false;
        isEmpty = false;
        IsBuildMode = false;
        isMyLevel = false;
        isGenerated = true;
        GenerateNew = generateNew;
    }
    private async void StartGeneratedLevel()
	{
		ButtonManager.LoadPlayButtons();
		ButtonManager.LevelNameTextRefresh("Generated level");
        // A new layout resets isSaved, so the new level can be saved again through
        // SaveConfirmClick.
        if (GenerateNew)
        {
            isSaved = false;
            if (Application.platform == RuntimePlatform.WebGLPlayer || Application.platform == RuntimePlatform.WindowsEditor)
            {
                StartCoroutine(webGenerator.Generate());
            }
            else
            {
                var task = Task.Run(() =>
                {
                    desktopGenerator.Generate();
                });
                tasks.Add(task);
            }
        }
        else
        {
            // Replaying shows the stored stepNumber and rebuilds the cars from SavedCars, which
            // must already be filled.
            ButtonManager.OptStepTextRefresh(stepNumber.ToString());

            foreach (var car in SavedCars)
            {
                CreateCar(car.field_x, car.field_y, car.CarType, car.direction, winParticle);
            }
        }
	}


    //üres pálya létrehozása a pálya szerkesztéseknél
    public static void SetEmptyLevel(string fileName, string levelName, int buttonNumber)
	{
        isServerLevel = false;
        isEmpty = true;
		FileName = fileName;
        IsBuildMode = true;
        isMyLevel = true;
        LevelName = levelName;
		isGenerated = false;
		level = buttonNumber;
	}
    //a játékba épített pálya
    public static void SetBuiltInLevel(int number)
	{
        isServerLevel = false;
        isEmpty = false;
        level = number;
		isMyLevel = false;
		isGenerated = false;
	}

	private void StartBuiltInLevel()
	{
		// Built-in levels are TextAssets under Resources/Levels, named by number; level 3, for
		// example, loads "Levels/level3".
		var textAsset = Resources.Load<TextAsset>($"Levels/level{level}");
		ReadCars(textAsset);
		ButtonManager.LevelNameTextRefresh($"Level {level}");
	}
    
    //saját készítésű pálya, amely build módban is megnyitható szerkesztésre.
    public static void SetMyLevel(string fileName, string levelName, int buttonNumber,bool isBuildMode = false)
	{
        isServerLevel = false;
        isEmpty = false;
		FileName = fileName;
        isMyLevel = true;
        IsBuildMode = isBuildMode;
        LevelName = levelName;
		isGenerated = false;
		level = buttonNumber;

    }
	private void StartMyLevel()
	{
        string content;
		// WebGL reads browser storage keyed by the level number, while desktop reads
		// MyLevels/FileName under persistentDataPath.
		if (Application.platform == RuntimePlatform.WebGLPlayer) { content = storage.LoadData(level.ToString()); }
		else { content = File.ReadAllText(Path.Combine(Application.persistentDataPath, "MyLevels", FileName)); }
        
		var textAsset = new TextAsset(content);
		// The browser copy starts with the level name line that SaveToWebStorage writes, so
		// ReadCars skips it there.
		ReadCars(textAsset, Application.platform == RuntimePlatform.WebGLPlayer);
		ButtonManager.LevelNameTextRefresh(LevelName);
	}

    private static string serverLevelContent;
	/// <summary>
	/// Stores the level metadata and its grid text for StartServerLevel; the server content has no
	/// step-number line.
	/// </summary>
	public static void SetServerLevel(LevelToListViewModel level,string content, bool isBuildMode = false)
    {
        isEmpty = false;
        isMyLevel = false;
        CarManager.isServerLevel = true;
        CarManager.IsBuildMode = isBuildMode;
        CarManager.LevelName = level.Name;
        serverLevel = level;
        isGenerated = false;
        serverLevelContent = content;
    }
	private void StartServerLevel()
	{
        var lines = serverLevelContent.Split('\n');
        for (int i = FieldManager.MapSize - 1; i >= 0; i--)
		{
			var line = lines[(FieldManager.MapSize - 1 - i)].Split('\t');
			for (int j = 0; j < line.Length; j++)
			{
				var content = line[j];
				// "0" marks an empty cell; any other cell must look like "type-direction", and
				// both parts must be dictionary keys.
				if (content != "0")
				{
					var parts = content.Split('-');
					var type = parts[0];
					var direction = parts[1];
					var prefab = carTypeDictionary[type];
					var dir = directionDictionary[direction];

					CreateCar(j, i, prefab, dir, winParticle);
				}
			}
		}
        ButtonManager.LevelNameTextRefresh(LevelName);
        ButtonManager.OptStepTextRefresh(serverLevel.StepNumber.ToString());
    }

	/// <summary>
	/// Feltölti a carTypeDictionary szótárat, illetve prefab listát. (Meghívása csak a kocsik létrehozásánál szükséges.)
	/// </summary>
	private void FillDictionaries()
	{
		carPrefabs = new List<GameObject>();
		carTypeDictionary = new Dictionary<string, GameObject>();
		// The type codes written in level files map to the serialized prefabs.
		carTypeDictionary.Add("bc", car1Prefab); carTypeDictionary.Add("rc", car2Prefab); carTypeDictionary.Add("dbc", car3Prefab); carTypeDictionary.Add("yc", car4Prefab);
		carTypeDictionary.Add("bc2", car5Prefab);
		carTypeDictionary.Add("pc", car6Prefab);
		carTypeDictionary.Add("wb", bus1Prefab);
		carTypeDictionary.Add("yb", bus2Prefab);
		carTypeDictionary.Add("bb", bus3Prefab);
		// car2Prefab is the only prefab left out of this list, though it stays in the dictionary
		// for loading.
		carPrefabs.Add(car1Prefab); carPrefabs.Add(car3Prefab); carPrefabs.Add(car4Prefab); carPrefabs.Add(car5Prefab); carPrefabs.Add(car6Prefab); carPrefabs.Add(bus1Prefab); carPrefabs.Add(bus2Prefab); carPrefabs.Add(bus3Prefab);

		directionDictionary = new Dictionary<string, Directions>();
		// Direction letters in level files map to Directions values; Save uses the same table in
		// reverse.
		directionDictionary.Add("u", Directions.Up); directionDictionary.Add("d", Directions.Down); directionDictionary.Add("r", Directions.Right); directionDictionary.Add("l", Directions.Left);
	}

	/// <summary>
	/// Filled by FillDictionaries in Init; it must be filled before ReadCars, StartServerLevel or
	/// Save runs.
	/// </summary>
	Dictionary<string, Directions> directionDictionary;

	/// <summary>
	/// A pályán elhelyezi a kocsikat egy beolvasott fileból.
	/// </summary>
	/// <param name="textAsset">A betöltött file-t tároló textasset változó.</param>
	/// <param name="fromWebStorage">Meghatározza, hogy a filet web-es tárhelyről vagy sima file-ból töltjük-e be. (A web-es tárhelyen az első sor a pálya neve.)</param>
	private void ReadCars(TextAsset textAsset, bool fromWebStorage = false)
	{
		// Rows are read from the top, so y starts at MapSize-1 and drops by one per line. Example:
		// with MapSize 6, the cell "rc-r" in the third column of the first grid line creates the
		// car2Prefab car at (2,5), facing Right.
		int heightCounter = FieldManager.MapSize - 1;
		using (StringReader reader = new StringReader(textAsset.text))
		{
			if (fromWebStorage) { reader.ReadLine(); }//skip levelname
			// The line after the optional name line always holds the optimal step count, shown as
			// text.
			ButtonManager.OptStepTextRefresh(reader.ReadLine());//read steps
			string line;
			while ((line = reader.ReadLine()) != null)
			{
				var assetLineArray = line.Split('\t');
				for (int widthCounter = 0; widthCounter < assetLineArray.Length; widthCounter++)//egy sornyi stringek felbontása
				{
					if (assetLineArray[widthCounter] != "0")
					{
						var parts = assetLineArray[widthCounter].Split('-');
						var type = parts[0];
						var direction = parts[1];
						var prefab = carTypeDictionary[type];
						var dir = directionDictionary[direction];

						CreateCar(widthCounter, heightCounter, prefab, dir, winParticle);
					}
				}
				// Every line that follows, not only grid lines, lowers y by one.
				heightCounter--;
			}
		}
	}
	/// <summary>
	/// Létrehoz egy autot a canvasra és azt hozzáadja a cars listához.
	/// </summary>
	/// <param name="field_x">Az objektum helyzete az x tengelyen.</param>
	/// <param name="field_y">Az objektum helyzete az y tengelyen.</param>
	/// <param name="entityPrefab">Az létrejött autó típusa.</param>
	public void CreateCar(int field_x, int field_y, GameObject entityPrefab, Directions direction, GameObject winParticle)
	{
		GameCar car = new GameCar(field_x, field_y, entityPrefab, direction, winParticle);
		cars.Add(car);
	}
	/// <summary>
	/// Létrehoz egy autot a canvasra és azt hozzáadja a cars listához.
	/// </summary>
	/// <param name="field_x">Az objektum helyzete az x tengelyen.</param>
	/// <param name="field_y">Az objektum helyzete az y tengelyen.</param>
	/// <param name="CarType">A létrehozott autó típusának szöveges megnevezése</param>
	public void CreateCar(int field_x, int field_y, string CarType, Directions direction, GameObject winParticle)
	{
		// Same as the prefab overload, but resolves the prefab from the type code; an unknown code
		// fails at the dictionary lookup.
		GameCar car = new GameCar(field_x, field_y, carTypeDictionary[CarType], direction, winParticle);
		cars.Add(car);
	}
	public void DeleteCar(GameCar car)
	{
		// Matches by position only, so the first car occupying the same field is removed from the
		// list before its objects are deleted.
		var index = cars.FindIndex((x) => x.field_x == car.field_x && x.field_y == car.field_y);
		cars.RemoveAt(index);
		car.Delete();
	}
	public static List<GameCar> cars { get; private set; } //A Canvason található GameCar-okat tartalmazó lista.





	public static AutoSolver solver { get; private set; } //A solver egyetlen példánya.


	public static bool isMyLevel { get; private set; } //Meghatározza, hogy ún saját készítésű pályáról van-e szó.




	/// <summary>
	/// Offers the raycast hit to each car in turn and stops at the first one that claims it.
	/// </summary>
	public static void ClickDecide(RaycastHit hit)
	{
		bool doOnce = false;
		for (int i = 0; i < cars.Count && doOnce == false; i++)
		{
			if (cars[i].ClickDecide(hit.transform.gameObject, cars))
			{
				doOnce = true;
			}
		}
	}

	/// <summary>
	/// Same first-claim rule as ClickDecide, for hover.
	/// </summary>
	public static void HoverDecide(RaycastHit hit)
	{
		bool doOnce = false;
		for (int i = 0; i < cars.Count && doOnce == false; i++)
		{
			if (cars[i].HoverDecide(hit.transform.gameObject))
			{
				doOnce = true;
			}
		}
	}

	/// <summary>
	/// actState must be a list other than cars, because the loop empties cars before copying.
	/// </summary>
	public void LoadState(List<GameCar> actState)
	{
		// Always deletes the head, since DeleteCar shrinks the list.
		while (cars.Count > 0) { DeleteCar(cars[0]); }
		foreach (var car in actState)
		{
			CreateCar(car.field_x, car.field_y, car.CarType, car.direction, car.winParticle);
		}
	}



	public void Save(int stepNumber, bool isNewServerSave = false)
	{
		// The grid is indexed [row, column]; every cell starts as "0", the empty marker ReadCars
		// expects.
		var carsLine = new string[FieldManager.MapSize, FieldManager.MapSize];
		for (int i = 0; i < FieldManager.MapSize; i++)
		{
			for (int j = 0; j < FieldManager.MapSize; j++)
			{
				carsLine[i, j] = "0";
			}
		}
		// A generated level is saved as generated, whatever was played on it since.
		foreach (VisibleCar car in isGenerated ? SavedCars : cars.ToList<VisibleCar>())
		{
			// Inverts the read mapping: row is MapSize-1-field_y. Example: with MapSize 6, a car
			// at (2,5) lands in row 0, column 2 as "type-direction", such as "rc-r".
			carsLine[FieldManager.MapSize - 1 - car.field_y, car.field_x] = car.CarType + '-' + directionDictionary.FirstOrDefault(x => x.Value == car.direction).Key;
		}

		// Own and generated levels go to the server only as a new upload; otherwise they go to
		// browser storage on WebGL and to a file elsewhere. All other levels update their server
		// copy.
		if (isMyLevel || isGenerated)
		{
            if (isNewServerSave)
            {
                SaveToServer(stepNumber, carsLine, true);
            }
			else if(Application.platform == RuntimePlatform.WebGLPlayer)
			{
				SaveToWebStorage(stepNumber,carsLine);

            }
			else
			{
				SaveToComputer(stepNumber, carsLine);

            }
            
		}
		else
		{
			SaveToServer(stepNumber, carsLine);
		}
	}
    private void SaveToComputer(int stepNumber, string[,] mapInFileFormat)
	{
		// The layout is the step count line, then MapSize tab-separated rows, with no name line,
		// which matches ReadCars when fromWebStorage is false.
		StreamWriter writer = new StreamWriter(Path.Combine(Application.persistentDataPath, "MyLevels", FileName));
		writer.WriteLine(stepNumber);
		for (int j = 0; j < FieldManager.MapSize; j++)
		{
			for (int k = 0; k < FieldManager.MapSize; k++)
			{
				if (k == 0) { writer.Write(mapInFileFormat[j, k]); }
				else { writer.Write("\t" + mapInFileFormat[j, k]); }
			}
			writer.WriteLine();
		}
        writer.Close();
	}
    private void SaveToWebStorage(int stepNumber, string[,] mapInFileFormat)
    {
        string content = "";
		// The name line comes first, which is why ReadCars skips one line for browser storage.
		content += $"{LevelName}" + '\n';
		content += $"{stepNumber}" + '\n';
        for (int j = 0; j < FieldManager.MapSize; j++)
        {
            for (int k = 0; k < FieldManager.MapSize; k++)
            {
                if (k == 0) { content += mapInFileFormat[j, k]; }
                else { content += "\t" + mapInFileFormat[j, k]; }
            }
            content += '\n';
        }
        // Keyed by the level number, the same key StartMyLevel uses with LoadData.
        storage.SaveData(level.ToString(), content);
    }
    private async void SaveToServer(int stepNumber, string[,] mapInFileFormat,bool isNewServerSave=false)
    {
        // Server content is the grid only; the optimum travels separately as the level's
        // StepNumber.
        string content = "";
        for (int j = 0; j < FieldManager.MapSize; j++)
        {
            for (int k = 0; k < FieldManager.MapSize; k++)
            {
                if (k == 0) { content += mapInFileFormat[j, k]; }
                else { content += "\t" + mapInFileFormat[j, k]; }
            }
            content += '\n';
        }
		LevelViewModel model;
		if (isNewServerSave)
		{
			// A new upload has an empty Id and is sent as POST; otherwise the loaded level's Id
			// and Name are kept and it is sent as PUT.
			model = new LevelViewModel()
			{ Id = "", Name = LevelName,Content=content};
        }
		else
		{
            model = new LevelViewModel()
            { Id = serverLevel.Id, Name = serverLevel.Name, Content = content };
        }
        if (isNewServerSave)
        {
			SendData(model, "level", CrudMethods.Post, (string json) => 
			{
            BuilderManager.UploadMenuDisAppear();
				SaveSuccessWindow();
            }, "Uploading failed");
		}
		else
		{
            SendData(model, "level", CrudMethods.Put, (string json) =>
            {
                BuilderManager.UploadMenuDisAppear();
                SaveSuccessWindow();
            }, "Uploading failed");
        }
	}


	/// <summary>
	/// Sets every Button directly under PlayButtons to non-interactable; children without a Button
	/// are skipped.
	/// </summary>
	public static void AllButtonsDisable()
	{
		foreach (Transform child in GameObject.Find("Canvas").transform.Find("PlayButtons").transform)
		{
			var button = child.GetComponent<UnityEngine.UI.Button>();
			if (button != null)
			{
				button.interactable = false;
			}
		}
	}
	public static void AllButtonsEnable()
	{
		foreach (Transform child in GameObject.Find("Canvas").transform.Find("PlayButtons").transform)
		{
			var button = child.GetComponent<UnityEngine.UI.Button>();
			if (button != null)
			{
				button.interactable = true;
			}
		}
	}


    public static int stepNumber;
	/// <summary>
	/// Saving is refused while either generator is still building a level. A level already saved
	/// shows the failure window.
	/// </summary>
	public void SaveConfirmClick()
	{
		if (desktopGenerator.isDuringGeneration == false && webGenerator.isDuringGeneration == false)
		{
			if (isSaved == false)
			{
				SaveMenuAppear();
			}
			else
			{
                SaveFailedWindow();
            }
		}
	}
	static bool isSaved;


    GameObject saveMenu;
    Vector3 saveMenuPos;
    /// <summary>
    /// Besides showing the menu, it blocks the field and the play buttons, and focuses the name
    /// input so typing goes there.
    /// </summary>
    public void SaveMenuAppear()
    {
		saveMenu.transform.position = saveMenuPos;
		FieldManager.isThereAnyProcess = true;
		Menu.ButtonToggle = true;
		AllButtonsDisable();
		FieldManager.RemoveAllFieldClickable();
        EventSystem.current.SetSelectedGameObject(saveMenu.transform.Find("Input").gameObject);
    }
	public void SaveMenuDisAppear()
	{
		saveMenu.transform.position = new Vector3(0, 3000, 0);
		FieldManager.isThereAnyProcess = false;
		Menu.ButtonToggle = false;
		AllButtonsEnable();

    }
	/// <summary>
	/// Meant to be called every frame while the save menu is open; Enter or keypad Enter saves.
	/// </summary>
	public void SaveGeneratedLevelEner()
	{
        if (Input.GetKeyDown(KeyCode.Return)||Input.GetKeyDown(KeyCode.KeypadEnter))
        {
            SaveGeneratedLevel();
        }
	}
    public void SaveGeneratedLevel()
    {
        // The typed name becomes LevelName, which the file name and browser copy both use.
        LevelName = saveMenu.transform.Find("Input").GetComponent<TMP_InputField>().text;
        int mapCount = MyMapsMenu.GetAllFromFolder().Count();
        // The file number starts after the built-in level buttons: with maxButtonPerPage 40 and 3
        // saved maps, the number is 44.
        int num = MapMenu.maxButtonPerPage + mapCount + 1;
        FileName = $"{LevelName}_level {num}.txt";
        // Browser storage keys the level by its number.
        level = num;
        Save(stepNumber);
        // Prevents a second save of this layout until a new one is generated.
        isSaved = true;
        SaveMenuDisAppear();
        SaveSuccessWindow();
    }
    public GameObject okMenu;
    Vector3 okMenuPos;
    public void SaveSuccessWindow()
    {
        OkMenuAppear();
        okMenu.transform.Find("Text").GetComponent<TextMeshProUGUI>().text = "You have successfully saved the level";
        okMenu.transform.Find("Text").GetComponent<TextMeshProUGUI>().color = Color.green;
    }
    public void SaveFailedWindow()
    {
        OkMenuAppear();
        okMenu.transform.Find("Text").GetComponent<TextMeshProUGUI>().text = "The level is already saved";
        okMenu.transform.Find("Text").GetComponent<TextMeshProUGUI>().color= Color.red;
    }
    /// <summary>
    /// width and height are accepted but not applied; only text, color and font size change.
    /// </summary>
    public void WriteTextWithOkMenu(string text, Color color,int width =100,int height=100, int fontsize=40)
    {
        OkMenuAppear();
        var t = okMenu.transform.Find("Text").GetComponent<TextMeshProUGUI>();
        t.text = text;
        t.color = color;

        t.fontSize = fontsize;
    }
    /// <summary>
    /// Locks the play buttons and field clicks; in build mode it also resets the ghost car.
    /// </summary>
    public void ToggleEverything()
    {
        FieldManager.isThereAnyProcess = true;
        Menu.ButtonToggle = true;
        AllButtonsDisable();
        if (IsBuildMode) { BuilderManager.GhostCarReset(); }
        FieldManager.RemoveAllFieldClickable();
    }
    public void AllowEverything()
    {
        FieldManager.isThereAnyProcess = false;
        Menu.ButtonToggle = false;
        AllButtonsEnable();
    }
    public void OkMenuAppear()
    {
        okMenu.transform.position = okMenuPos;
        ToggleEverything();
        // Focuses the OK button so keyboard confirmation closes the message.
        EventSystem.current.SetSelectedGameObject(okMenu.transform.Find("Button").gameObject);
    }
    public void OkMenuDisAppear()
    {
        okMenu.transform.position = new Vector3(0, 3000, 0);
		AllowEverything();
    }

    public void SaveAndNewTurn()
	{
		// Only layouts needing at least 16 steps are stored, named by their step count; every call
		// then restarts with a fresh layout.
		if (stepNumber >= 16)
		{
			LevelName = stepNumber.ToString();
            int mapCount = MyMapsMenu.GetAllFromFolder().Count();
            int num = MapMenu.maxButtonPerPage + mapCount + 1;
            FileName = $"{LevelName}_level {num}.txt";
            Save(stepNumber);
            Save(stepNumber);
        }
		Restart(true);
    }


    /// <summary>
    /// On WebGL, errors are already shown and thrown by SendDataWeb, so the catch just returns and
    /// successMethod runs only on success. On desktop, a non-success status goes to
    /// SendDataErrorMessage.
    /// </summary>
    public async void SendData(object data, string targetPlace, CrudMethods method, Action<string> successMethod, string baseErrorMessage)
    {
		if (Application.platform == RuntimePlatform.WebGLPlayer)
		{
			try
			{
				var json = await SendDataWeb(data, targetPlace, method, baseErrorMessage);
				successMethod(json);
			}
			catch (Exception)
			{
				return;
			}
		}
		else
		{
			HttpResponseMessage response;
			try
			{
				response = await SendDataDesktop(LoginMenu.AuthClient,data,targetPlace,method);
			}
			catch
			{
				return;
			}
            // The body is read before the status check, so the success callback receives the
            // response text.
            var resultMessage = await response.Content.ReadAsStringAsync();
			solver.LoadingEnd();
			if (response.IsSuccessStatusCode)
			{
				successMethod(resultMessage);
            }
			else
			{
                SendDataErrorMessage(response,baseErrorMessage);
            }
		}
    }
    public async Task<string> SendDataWeb(object data, string targetPlace, CrudMethods method, string baseErrorMessage)
    {
		solver.LoadingStart();
        string json = JsonConvert.SerializeObject(data);
        byte[] bodyRaw = Encoding.UTF8.GetBytes(json);
        // The HTTP verb is the enum name in upper case; CrudMethods.Put, for example, becomes
        // "PUT".
        using (UnityWebRequest www = new UnityWebRequest($"{ApiClient.baseUrl}/{targetPlace}", method.ToString().ToUpper()))
        {
            www.uploadHandler = new UploadHandlerRaw(bodyRaw);
            www.downloadHandler = new DownloadHandlerBuffer();
            www.SetRequestHeader("Content-Type", "application/json");
            // The bearer token is added only when logged in; without it, protected endpoints
            // answer 401.
            if (LoginMenu.isLoggedIn) { www.SetRequestHeader("Authorization", $"Bearer {LoginMenu.Token.Token}"); }
            var operation = www.SendWebRequest();
            float startTime = Time.time;
            // Polls with Task.Yield, measuring game time, and aborts once more than 35 seconds
            // have passed.
            while (!operation.isDone)
            {
                if (Time.time - startTime > 35f)
                {
                    www.Abort();
                    solver.LoadingEnd();
					WriteTextWithOkMenu("The server took too long to respond.", Color.red);
					throw new TimeoutException("The server took too long to respond.");
                }
                await Task.Yield();
            }
            solver.LoadingEnd();
            if (www.result != UnityWebRequest.Result.Success)
            {
                if (www.result == UnityWebRequest.Result.ConnectionError)
                {
                    WriteTextWithOkMenu("Unable to connect to the server. Please check your internet connection or try again later!", Color.red);
				}
                else if (www.result == UnityWebRequest.Result.ProtocolError && www.responseCode == 401)
                {
                    WriteTextWithOkMenu("You are not logged in. Please sign in to continue!", Color.red);
                }
                else
                {
                    // Other failures try to read a list of IdentityError and show at most three
                    // descriptions under baseErrorMessage. Example: two errors give "Uploading
                    // failed:", then "- " plus each description on its own line. Anything else
                    // shows the raw body.
                    var text = www.downloadHandler.text;
                    try
                    {
                        var errors = JsonConvert.DeserializeObject<List<RegisterMenu.IdentityError>>(text);
                        if (errors != null && errors.Count > 0)
                        {
                            string msg = baseErrorMessage + ":\n";
                            foreach (var err in errors.Take(3))
                            {
                                msg += "- " + err.Description + "\n";
                            }
                            WriteTextWithOkMenu(msg.Trim(), Color.red);
                        }
                        else
                        {
                            WriteTextWithOkMenu(text, Color.red);
                        }
                    }
                    catch
                    {
                        WriteTextWithOkMenu(text, Color.red);
                    }
                }
                // Always throws after a failed request, so callers never get a result from it.
                throw new Exception(www.error);
            }
            return www.downloadHandler.text;
        }
        
    }
	public async Task<HttpResponseMessage> SendDataDesktop(HttpClient client, object data, string targetPlace, CrudMethods method)
	{
        solver.LoadingStart();
        var jsonContent = new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8, "application/json");
        // The request races a 35-second delay. On timeout the token is cancelled and an exception
        // is thrown.
        var timeout = TimeSpan.FromSeconds(35);
		var cts = new CancellationTokenSource();
		HttpResponseMessage response;
		Task<HttpResponseMessage> requestTask;
		// Only Put uses PUT; every other method is sent as POST.
		switch (method)
		{
			case CrudMethods.Post:
				requestTask = client.PostAsync(targetPlace, jsonContent,cts.Token);
				break;
			case CrudMethods.Put:
                requestTask = client.PutAsync(targetPlace, jsonContent, cts.Token);
                break;
			default:
                requestTask = client.PostAsync(targetPlace, jsonContent, cts.Token);
                break;
		}
		var timeoutTask = Task.Delay(timeout);
		var completedTask = await Task.WhenAny(requestTask, timeoutTask);
		if (completedTask == timeoutTask)
		{
            solver.LoadingEnd();
            WriteTextWithOkMenu("The server took too long to respond.", Color.red);
			cts.Cancel();
            throw new Exception("The server took too long to respond.");
		}
        try
		{
			response=await requestTask;
        }
        catch
		{
            solver.LoadingEnd();
            WriteTextWithOkMenu("Unable to connect to the server. Please check your internet connection or try again later!", Color.red);
			throw new Exception();
        }
		solver.LoadingEnd();
		return response;
    }
    /// <summary>
    /// If the body cannot be turned into an error list, the catch shows a login prompt for 401 and
    /// otherwise shows baseMessage followed by the raw body.
    /// </summary>
    public async void SendDataErrorMessage(HttpResponseMessage response,string baseMessage)
	{
        var answerJson = await response.Content.ReadAsStringAsync();
		try
		{

            var errors = JsonConvert.DeserializeObject<List<RegisterMenu.IdentityError>>(answerJson);

            string msg = baseMessage + ":\n";
            foreach (var err in errors.Take(3))
            {
                msg += "- " + err.Description + "\n";
            }
            WriteTextWithOkMenu(msg.Trim(), Color.red);
            return;
        }
		catch
		{
			
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                WriteTextWithOkMenu("You are not logged in. Please sign in to continue!", Color.red);
                throw new Exception("Unauthorized access.");
            }
			else
			{
                WriteTextWithOkMenu(baseMessage + ": " + answerJson, Color.red);
            }
            
        }
    }


	/// <summary>
	/// Fills every star whose Number is at most the hovered one and darkens the rest; hovering 3,
	/// for example, fills stars 1 to 3.
	/// </summary>
	public void HoverStart(int number)
	{
		foreach (var button in ratingButtonArray)
		{
			if (button.GetComponent<StarButton>().Number <= number) { button.GetComponent<StarButton>().SetFilled(); }
			else { button.GetComponent<StarButton>().SetDark(); }
		}
	}
    GameObject ratingMenu;
	static Vector3 ratingMenuPos;
	Button[] ratingButtonArray;
	public void RatingMenuAppear()
	{
        // Only a logged-in player who does not own the level is asked to rate; anyone else exits
        // straight away as a win.
        if (LoginMenu.isLoggedIn && LoginMenu.UserName != CarManager.serverLevel.OwnerName)
        {
            ToggleEverything();
            ratingMenu.transform.position = ratingMenuPos;
        }
		else
		{
            Exit(true);
        }
	}
	
	public async void Rate(int number)
	{
		RatingViewModel model = new RatingViewModel()
		{ LevelId = CarManager.serverLevel.Id, Rate = number };
		try
		{
			// Exit is called only from the success callback; SendData shows its own error
			// messages.
			SendData(model, "level/addrating", CrudMethods.Post, (string json) => 
            {
				Exit(true);
            }, "Rating failed");
		}
		catch
		{
			Exit(true);
		}
	}

}
