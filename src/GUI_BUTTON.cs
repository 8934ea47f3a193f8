/*
 * Runs a four-car race as a state machine: OnGUI draws the panel for the current GameState, and
 * Update drives the lights, cars and camera each frame. The admin panel picks offline or online
 * mode and leads to the lineup, where the player names, reshapes, exports or imports each car.
 * Start computes every car's Cd, locally or through ServerConnection, and the calculation panel
 * moves on to the race once no entry of jobsRunning is set. In the race, Update counts frames
 * through red, red-yellow and green, launches the cars, cycles the camera and stops each car at
 * the finish line; Brake waits for all of them to clear it, and Score ranks them by ascending Cd.
 * The shared fields state, activeGalteto, GameIsStarted and GameIsStopped link the GUI handlers to
 * Update.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Assets.Script;
using UnityEngine;
using AssemblyCSharp;

public class Gui_Button : MonoBehaviour
{
	private const int TEXTFIELD_HEIGHT = 25;
	private const int LABEL_HEIGHT = 25;
	private const int TOGGLE_HEIGHT = 25;
	private const int CAPTION_OFFSET = 30;
	private const int TOGGLE_OFFSET = 30;
	private const int BUTTON_HEIGHT = 25;
	private const int BUTTON_WIDTH = 120;
	private const int BUTTON_OFFSET = 30;
	private const int TOP_OFFSET = 10;
	private const int SIDE_OFFSET = 10;
	private const int SLIDER_WIDTH = 100;
	private const int SLIDER_HEIGHT = 20;
	private const int LABEL_OFFSET = 30;
	private const int TEXTFIELD_OFFSET = 30;
	private const int SLIDER_OFFSET = 30;
	private const int ADMIN_BOX_HEIGHT = 215;
	private const int SIDE_LEVEL1_OFFSET = 40;
	private const int ADMIN_LABEL_WIDTH = 90;
	private const int ADMIN_TEXTFIELD_OFFSET = 130;
	private const int ADMIN_TEXTFIELD_WIDTH = 160;
	private const int CALCULATION_TEXTFIELD_WIDTH = 260;

	/// <summary>
	/// The four cars; index i also selects StartingPositions[i], LineupPositions[i] and the i-th
	/// pending flag in jobsRunning.
	/// </summary>
	private Galteto[] tatras = new Galteto[4];
	private int activeGaltetoIndex = -1;
	/// <summary>
	/// The car the lineup panel edits and the cameras follow; Start replaces the placeholder with
	/// car 0.
	/// </summary>
	private Galteto activeGalteto = Galteto.Dummy;

	/// <summary>
	/// Frame counts compared with fRaceCount: red below 45, red and yellow below 70, green from 70,
	/// launch on exactly frame 70, and race cameras after frame 130.
	/// </summary>
	private int cntRed = 45;
	private int cntYellow = 70;
	private int cntStart = 70;
	private int cntStartCam = 130;

	private Export exporter;
	private ServerConnection sercon;
	private GameObject mainCam;
	private bool scaleChange;

	private Light red;
	private Light yellow;
	private Light green;

	/// <summary>
	/// fRaceCount counts frames since Start was pressed; fTataCount counts frames of the race
	/// camera cycle and wraps at 200.
	/// </summary>
	private int fRaceCount;
	private int fTataCount;

	private GameState state;
	private bool OnlineMode;

	private string username = string.Empty;
	private string password = string.Empty;
	private string host = "cluster.hpc.example";

	/// <summary>
	/// Cars race toward smaller z, with the grid near z 3672. The finish camera takes over below
	/// 3000, a car stops racing below 2890, and Brake ends once all cars are below 2875.
	/// </summary>
	private const float finishLineZ = 2890.0f;
	private const float overfinishLineZ = 2875.0f;
	private const float finishSwitchCameraZ = 3000.0f;

	/// <summary>
	/// Which car the driver camera follows in each 40-frame slot after the first: slot 1 shows
	/// tatras[1], slot 2 tatras[3], slot 3 tatras[2] and slot 4 tatras[0].
	/// </summary>
	private int[] galtetoCameraMapping = new[] {1 ,3, 2, 0};

	private bool finishCam = false;

	/// <summary>
	/// Camera offsets and rotations relative to the followed car, combined with its position and
	/// rotation by the SetMainCam methods.
	/// </summary>
	private static readonly Vector3 LineupCameraOffset = new Vector3(-10, 1.8f, 3);
	private static readonly Quaternion LineupCameraQuaternion = Quaternion.Euler(10, -30, 0);

	private static readonly Vector3 RaceCameraOffset = new Vector3(20, 3f, -12);
	private static readonly Quaternion RaceCameraQuaternion = Quaternion.Euler(8, -45, 0);

	private static readonly Vector3 FinishGaltetoCameraOffset = new Vector3(14, 3f, -18);
	private static readonly Quaternion FinishGaltetoCameraQuaternion = Quaternion.Euler(8, -45, 0);

	private static readonly Vector3 RaceDriverCameraOffset = new Vector3(0,  3f, 15);
	private static readonly Quaternion RaceDriverCameraQuaternion = Quaternion.Euler(10, 180, 0);

	/// <summary>
	/// The start and finish values below are set as absolute camera positions, not added to a car.
	/// </summary>
	private static readonly Vector3 StartCameraOffset = new Vector3(1387.7545f, 5, 3690);
	private static readonly Quaternion StartCameraQuaternion = Quaternion.Euler(6, 180, 0);

	private static readonly Vector3 FinishCameraOffset = new Vector3(1387.7545f, 5, 2870);
	private static readonly Quaternion FinishCameraQuaternion = Quaternion.Euler(6, 0, 0);

	private static readonly Vector3 DriverCameraOffset = new Vector3(1387.7545f, 5, 3690);
	private static readonly Quaternion DriverCameraQuaternion = Quaternion.Euler(0, 180, 0);

	private const float CarY = 1.1441f;

	/// <summary>
	/// Grid slots spread across x around StartCenter at -3/8, -1/8, 1/8 and 3/8 of StartWidth, so
	/// about 5.80 and 1.93 units either side of x 1387.75.
	/// </summary>
	private static readonly Vector3 StartCenter = new Vector3(1387.7545f, CarY, 3672.200f);
	private static readonly Vector3 StartWidth = new Vector3(15.47009850f, 0, 0);
	private static readonly Vector3[] StartingPositions = new[] {
		StartCenter + -0.375f * StartWidth,
		StartCenter + -0.125f * StartWidth,
		StartCenter +  0.125f * StartWidth,
		StartCenter +  0.375f * StartWidth
	};

	private static readonly Quaternion[] StartingQuaternions = new[] {
		new Quaternion(),
		new Quaternion(),
		new Quaternion(),
		new Quaternion()
	};

	private static readonly Vector3 LineupCenter = new Vector3(1413, CarY, 3340);
	private static readonly Vector3 LineupWidth = new Vector3(0,0,-33);
	/// <summary>
	/// Lineup slots are spread along z instead: -0.375 times -33 puts car 0 at z 3352.375 and car 3
	/// at z 3327.625.
	/// </summary>
	private static readonly Vector3[] LineupPositions = new[] {
		LineupCenter + -0.375f * LineupWidth,
		LineupCenter + -0.125f * LineupWidth,
		LineupCenter +  0.125f * LineupWidth,
		LineupCenter +  0.375f * LineupWidth
	};

	private static readonly Quaternion[] LineupQuaternions = new[] {
		Quaternion.Euler(0,135,0),
		Quaternion.Euler(0,135,0),
		Quaternion.Euler(0,135,0),
		Quaternion.Euler(0,135,0),
	};

	/// <summary>
	/// Looks up the lights, cars and camera by scene object name, so each of these names must exist
	/// in the scene; car i gets the color listed with it.
	/// </summary>
	void Start()
	{

		exporter = new Export();

		red = GameObject.Find("Spotlight_red").light;
		yellow = GameObject.Find("Spotlight_yellow").light;
		green = GameObject.Find("Spotlight_green").light;

		tatras[0] = new Galteto(GameObject.Find("galteto0"), "Red");
		tatras[1] = new Galteto(GameObject.Find("galteto1"), "Green");
		tatras[2] = new Galteto(GameObject.Find("galteto2"), "Blue");
		tatras[3] = new Galteto(GameObject.Find("galteto3"), "Cyan");

		activeGalteto = tatras[0];
		activeGaltetoIndex = 0;

		tatras[0].SetColor(new Color(1,0,0));
		tatras[1].SetColor(new Color(0,1,0));
		tatras[2].SetColor(new Color(0,0,1));
		tatras[3].SetColor(new Color(0,1,1));

		// The camera must be found before SetMainCamStart places it.
		mainCam = GameObject.Find("Main Camera");

		SetMainCamStart();
	}

	void SetToRed()
	{
		red.enabled = true;
		yellow.enabled = false;
		green.enabled = false;
	}

	private bool GameIsStarted = false; 
	private bool GameIsStopped = false;

	/// <summary>
	/// In Race there are three modes: counting frames and racing after Start, waiting for parked
	/// cars after Stop, or holding the start view before Start.
	/// </summary>
	private void Update()
	{
		if (state == GameState.Race)
		{
			if (GameIsStarted)
			{
				fRaceCount++;
				if (fRaceCount < cntRed)
				{
					SetToRed();

				}
				else if (fRaceCount < cntYellow)
				{
					red.enabled = true;
					yellow.enabled = true;
					green.enabled = false;
				}
				else
				{
					red.enabled = false;
					yellow.enabled = false;
					green.enabled = true;

					// fRaceCount grows by one per frame, so this launch runs exactly once per
					// start.
					if (fRaceCount == cntStart)
					{
						foreach (var galteto in tatras)
						{
							galteto.Move(-1f);
							galteto.racing = true;
						}
						fTataCount = 0;

					}

					// After frame 130 the camera shows the finish once any car has passed z 3000.
					// Before that it changes every 40 frames: slot 0 follows the lowest-Cd car
					// from the side, slots 1 to 4 use the driver view on the mapped car, and
					// reaching 200 wraps back to slot 0.
					if (fRaceCount > cntStartCam)
					{
						if (finishCam)
						{
							SetMainCamFinish();
						}
						else
						{
							fTataCount++;
							if (fTataCount%40 == 0)
							{
								if (fTataCount == 200)
								{
									fTataCount = 0;
								}

								// Example: fTataCount 80 gives slot 2, so galtetoCameraMapping[1]
								// selects tatras[3].
								if (fTataCount/40 == 0)
								{
									activeGalteto =
										tatras.OrderBy(x => x.Cd).First();
								}
								else
								{
									activeGalteto =
										tatras[galtetoCameraMapping[(fTataCount/40) - 1]];
								}
							}

							if (fTataCount/40 == 0)
							{
								SetMainCamRaceActiveGalteto();
							}
							else
							{
								SetMainCamDriverRaceActiveGalteto();
							}
						}
					}

					// finishCam latches true until Brake ends or a new Start clears it.
					for (int i = 0; i < tatras.Length; i++)
					{
						if (tatras[i].racing)
						{
							if (tatras[i].Position.z < finishSwitchCameraZ)
							{
								finishCam = true;
							}
						}
						if (tatras[i].racing)
						{
							// Crossing z 2890 calls Move(1f) and takes the car out of the race;
							// the last car to cross switches the state to Brake.
							if (tatras[i].Position.z < finishLineZ)
							{ 
								tatras[i].Move(1f);
								tatras[i].racing = false;
								if (tatras.All(x => !x.racing))
								{
									state = GameState.Brake;
								}
							}
						}
					}
				}
			}
			else if (GameIsStopped)
			{
				// After Stop, the cars return to the lineup only once every car reports parked.
				if (tatras.All(x => x.IsParked()))
				{
					SetToLineup();
				}
			}
			else
			{
				SetMainCamStart();
			}
		}
		else if (state == GameState.Brake)
		{
			// Brake lasts until every car is past z 2875, 15 units beyond the finish line.
			if (tatras.All(x => x.Position.z < overfinishLineZ))
			{
				finishCam = false;
				SetToScore();
			}
		}
		else if (state == GameState.Score)
		{
			SetMainCamFinishActiveGalteto();
		}
	}

	void SetMainCamFinish()
	{
		mainCam.transform.position = FinishCameraOffset;
		mainCam.transform.rotation = FinishCameraQuaternion;
	}

	void SetMainCamStart()
	{
		mainCam.transform.position = StartCameraOffset;
		mainCam.transform.rotation = StartCameraQuaternion;
	}

	/// <summary>
	/// Picks the lowest-Cd car for the score camera; OrderBy is stable, so on a tie the lower index
	/// wins.
	/// </summary>
	void SetToScore()
	{
		activeGalteto = tatras.OrderBy(x => x.Cd).First();
		state = GameState.Score;
	}

	private void AdminGui()
	{
		// Host, username and password are greyed out in offline mode.
		GUI.BeginGroup(new Rect(Screen.width / 2 - 150, (Screen.height - ADMIN_BOX_HEIGHT) / 2.0f, 300, ADMIN_BOX_HEIGHT));
		GUI.Box(new Rect(0, 0, 300, ADMIN_BOX_HEIGHT), "Choose Mode");

		int pos = CAPTION_OFFSET;

		var offlModeSelected = GUI.Toggle(new Rect(TOP_OFFSET, pos, 80, TOGGLE_HEIGHT), !OnlineMode, "Offline");
		pos += TOGGLE_OFFSET;

		var onlModeSelected = GUI.Toggle(new Rect(TOP_OFFSET, pos, 80, TOGGLE_HEIGHT), OnlineMode, "Online");
		pos += TOGGLE_OFFSET;

		GUI.enabled = OnlineMode;
		GUI.Label(new Rect(SIDE_LEVEL1_OFFSET, pos, ADMIN_LABEL_WIDTH, LABEL_HEIGHT), "Host:");
		host = GUI.TextField(new Rect(ADMIN_TEXTFIELD_OFFSET, pos, ADMIN_TEXTFIELD_WIDTH, TEXTFIELD_HEIGHT), host);
		pos += TEXTFIELD_OFFSET;

		GUI.Label(new Rect(SIDE_LEVEL1_OFFSET, pos, ADMIN_LABEL_WIDTH, LABEL_HEIGHT), "Username:");
		username = GUI.TextField(new Rect(ADMIN_TEXTFIELD_OFFSET, pos, ADMIN_TEXTFIELD_WIDTH, TEXTFIELD_HEIGHT), username);
		pos += TEXTFIELD_OFFSET;

		GUI.Label(new Rect(SIDE_LEVEL1_OFFSET, pos, ADMIN_LABEL_WIDTH, LABEL_HEIGHT), "Password:");
		password = GUI.PasswordField(new Rect(ADMIN_TEXTFIELD_OFFSET, pos, ADMIN_TEXTFIELD_WIDTH, TEXTFIELD_HEIGHT), password, '*');
		pos += TEXTFIELD_OFFSET;

		// OK is clickable offline, or online only when all three fields are filled.
		GUI.enabled = !(password == string.Empty || username == string.Empty || host == string.Empty) || !OnlineMode;
		bool buttonOkPress = false;
		if (GUI.Button(new Rect(100, pos + 5, BUTTON_WIDTH, BUTTON_HEIGHT), "OK"))
		{
			// Online, the lineup opens only if ServerTest succeeds; a failing test leaves the
			// panel up with the new connection kept in sercon.
			if (OnlineMode)
			{
				sercon = new ServerConnection(host, username, password);
				if (sercon.ServerTest())
				{
					buttonOkPress = true;
				}
			}
			else
			{
				buttonOkPress = true;
			}
		}

		GUI.enabled = true;

		// The toggles act as radio buttons: the mode changes only when the unchecked option is
		// clicked, and clicking the checked one does nothing.
		if (OnlineMode && offlModeSelected)
		{
			OnlineMode = false;
		}
		else if (!OnlineMode && onlModeSelected)
		{
			OnlineMode = true;
		}

		GUI.EndGroup();

		// The state changes after EndGroup, so the group is closed within this frame.
		if (buttonOkPress)
		{
			SetToLineup();
		}
	}

	private void LineUpGui()
	{

		// The left column of buttons acts on activeGalteto, except Randomize All, which acts on
		// every car; the right column has one slider per scaling value.
		int posY = TOP_OFFSET;

		activeGalteto.Name = GUI.TextField(new Rect(TOP_OFFSET, posY, BUTTON_WIDTH, BUTTON_HEIGHT), activeGalteto.Name);
		posY += BUTTON_OFFSET;

		if (GUI.Button(new Rect(TOP_OFFSET, posY, BUTTON_WIDTH, BUTTON_HEIGHT), "Start"))
		{
			StartCalculation();
		}

		posY += BUTTON_OFFSET;

		if (GUI.Button(new Rect(TOP_OFFSET, posY, BUTTON_WIDTH, BUTTON_HEIGHT), "Next Galteto"))
		{
			// Wraps from car 3 back to car 0.
			activeGaltetoIndex = (activeGaltetoIndex + 1) % tatras.Length;
			activeGalteto = tatras[activeGaltetoIndex];
			SetMainCamLineupActiveGalteto();
		}

		posY += BUTTON_OFFSET;

		if (GUI.Button(new Rect(TOP_OFFSET, posY, BUTTON_WIDTH, BUTTON_HEIGHT), "Export"))
		{

			// Export and Import use the same path, the car name plus .galteto under
			// Application.dataPath, so renaming a car changes which file is read.
			string tatname = Application.dataPath + "/" + activeGalteto.Name + ".galteto";

			if (!string.IsNullOrEmpty(tatname))
			{
				exporter.ExportScalings(tatname, activeGalteto.GaltetoValues);
			}

			string filenameStl = Application.dataPath + "/" + activeGalteto.Name + ".stl";
			if (!string.IsNullOrEmpty(filenameStl))
			{
				// The STL file is written on a separate thread while OnGUI returns immediately.
				var tempThread = new Thread(() => exporter.NewExport(filenameStl, Galteto.ScalingSections, activeGalteto.ScaleValues));
				tempThread.Start();
			}
		}

		posY += BUTTON_OFFSET;

		if (GUI.Button(new Rect(TOP_OFFSET, posY, BUTTON_WIDTH, BUTTON_HEIGHT), "Import"))
		{
			string tatname = Application.dataPath + "/" + activeGalteto.Name + ".galteto";

			activeGalteto.GaltetoValues = exporter.ImportScalings(tatname);
			activeGalteto.ReScale();
		}

		posY += BUTTON_OFFSET;

		if (GUI.Button(new Rect(TOP_OFFSET, posY, BUTTON_WIDTH, BUTTON_HEIGHT), "Reset"))
		{
			activeGalteto.Reset();
		}

		posY += BUTTON_OFFSET;

		if (GUI.Button(new Rect(TOP_OFFSET, posY, BUTTON_WIDTH, BUTTON_HEIGHT), "Randomize"))
		{
			var rand = new System.Random();
			for (int i = 0; i < activeGalteto.ScaleValues.Length; i++)
			{
				// Draws each slider value uniformly from [min, max): for min 0.5 and max 1.5, a
				// NextDouble of 0.25 gives 0.75. ScaleValues keeps the mapped value.
				activeGalteto.ScaleSliderValues[i] = ((float)rand.NextDouble()*(Galteto.ScaleSliderMaxValues[i]-Galteto.ScaleSliderMinValues[i]))+Galteto.ScaleSliderMinValues[i];
				activeGalteto.ScaleValues[i] = Galteto.ModSliderVal(activeGalteto.ScaleSliderValues[i]);
			}
			activeGalteto.ReScale();
		}
		posY += BUTTON_OFFSET;
		// An extra gap sets Randomize All apart from the single-car buttons.
		posY += SLIDER_HEIGHT;

		if (GUI.Button(new Rect(TOP_OFFSET, posY, BUTTON_WIDTH, BUTTON_HEIGHT), "Randomize All"))
		{
			var rand = new System.Random();
			foreach (var galteto in tatras)
			{
				for (int i = 0; i < galteto.ScaleValues.Length; i++)
				{
					galteto.ScaleSliderValues[i] = ((float)rand.NextDouble()*(Galteto.ScaleSliderMaxValues[i]-Galteto.ScaleSliderMinValues[i]))+Galteto.ScaleSliderMinValues[i];
					galteto.ScaleValues[i] = Galteto.ModSliderVal(galteto.ScaleSliderValues[i]);
				}
				galteto.ReScale();
			}

		}

		int posY2 = TOP_OFFSET;
		for (int i = 0; i < activeGalteto.ScaleSliderValues.Length; i++)
		{
			var value = GUI.HorizontalSlider(
				new Rect(Screen.width - SIDE_OFFSET - SLIDER_WIDTH, posY2, SLIDER_WIDTH, SLIDER_HEIGHT),
				activeGalteto.ScaleSliderValues[i],
				Galteto.ScaleSliderMinValues[i],
				Galteto.ScaleSliderMaxValues[i]);
			posY2 += BUTTON_OFFSET;

			// A moved slider rescales right away. The value passed to Scaling is the mapped new
			// value minus the mapped old value plus 1, so the old slider value must still be
			// stored when it is computed. The Cd is then marked for recomputation.
			if (value != activeGalteto.ScaleSliderValues[i])
			{
				activeGalteto.Scaling(i, (Galteto.ModSliderVal(value) - Galteto.ModSliderVal(activeGalteto.ScaleSliderValues[i])) + 1, false);
				activeGalteto.CdComputed = false;
				activeGalteto.ScaleSliderValues[i] = value;
				activeGalteto.ScaleValues[i] = Galteto.ModSliderVal(value);
				scaleChange = true;
			}
		}
	}

	/// <summary>
	/// One pending flag per car, shown by CalculationGui; the race starts when all flags are false.
	/// </summary>
	private volatile bool[] jobsRunning;

	/// <summary>
	/// Returns to the lineup at startup, after Stop or on Restart: parks every car, clears both
	/// race flags, puts the cars on their lineup slots and frames car 0.
	/// </summary>
	void SetToLineup()
	{
		state = GameState.Lineup;
		activeGaltetoIndex = 0;
		activeGalteto = tatras[0];

		foreach (var galteto in tatras)
		{
			galteto.Park();
		}

		GameIsStarted = false;
		GameIsStopped = false;

		for (int i = 0; i < tatras.Length; i++)
		{
			tatras[i].Position = LineupPositions[i];
			tatras[i].Rotation = LineupQuaternions[i];
		}

		SetMainCamLineupActiveGalteto();
	}

	void SetMainCamLineupActiveGalteto()
	{
		mainCam.transform.position = (activeGalteto.Position + LineupCameraOffset);
		mainCam.transform.rotation = (activeGalteto.Rotation * LineupCameraQuaternion);
	}

	void SetMainCamRaceActiveGalteto()
	{
		// Keeps car 0's x and y and takes only z from the active car, so the camera travels along
		// one side line at the active car's progress.
		Vector3 tep = tatras[0].Position;
		tep.z = activeGalteto.Position.z;

		mainCam.transform.position = (tep + RaceCameraOffset);
		mainCam.transform.rotation = (activeGalteto.Rotation * RaceCameraQuaternion);
	}

	void SetMainCamFinishActiveGalteto()
	{
		mainCam.transform.position = (activeGalteto.Position + FinishGaltetoCameraOffset);
		mainCam.transform.rotation = (activeGalteto.Rotation * FinishGaltetoCameraQuaternion);
	}


	void SetMainCamDriverRaceActiveGalteto()
	{
		mainCam.transform.position = (activeGalteto.Position + RaceDriverCameraOffset);
		mainCam.transform.rotation = (activeGalteto.Rotation * RaceDriverCameraQuaternion);
	}

	/// <summary>
	/// Places the cars on the grid and enters Race; the lights wait until GameGui's Start sets
	/// GameIsStarted.
	/// </summary>
	void SetToStart()
	{
		state = GameState.Race;

		for (int i = 0; i < tatras.Length; i++)
		{
			tatras[i].Position = StartingPositions[i];
			tatras[i].Rotation = StartingQuaternions[i];
		}

	}

	/// <summary>
	/// Sets a 16-point font on five built-in styles; it runs on every OnGUI call.
	/// </summary>
	private void SetStyle()
	{
		var types = new[] {"label", "button", "toggle", "box", "textfield"};

		foreach (var type in types)
		{
			var style = GUI.skin.GetStyle(type);
			style.fontSize = 16;
		}
	}

	public void OnGUI()
	{

		SetStyle();

		// Race and Brake share the Start/Stop panel; any other state draws nothing.
		switch (state)
		{
			case GameState.Admin:
				AdminGui();
				break;
			case GameState.Lineup:
				LineUpGui();
				break;
			case GameState.Calculation:
				CalculationGui();
				break;
			case GameState.Race:
			case GameState.Brake:
				GameGui();
				break;
			case GameState.Score:
				ScoreGui();
				break;
			default:
				return;
		}

	}

	void StartCalculation()
	{
		// The state is set to Calculation before any Cd is computed, so CalculationGui then waits
		// on jobsRunning.
		state = GameState.Calculation;

		if (OnlineMode)
		{
            // prepare variables
			var dir = Application.temporaryCachePath + "/";
			// Six characters of the tick count, starting at the second, tag this run's job and
			// file names, for example 123456_0 through 123456_3.
			var fileRand = DateTime.Now.Ticks.ToString().Substring(1, 6);
			jobsRunning = new bool[tatras.Length];
			for (int i = 0; i < tatras.Length; i++)
			{
				jobsRunning[i] = true;
			}

			var fileNames = new string[tatras.Length];
			var jobNames = new string[tatras.Length];
			for (int i = 0; i < tatras.Length; i++)
			{
				jobNames[i] = fileRand + "_" + i;
				fileNames[i] = dir + "galteto_" + jobNames[i] + ".stl";
				exporter.NewExport(fileNames[i], Galteto.ScalingSections, tatras[i].ScaleValues);
			}

            // send values to server
			var parseCds = sercon.SendToServer(jobNames, fileNames, jobsRunning);

			for (int i = 0; i < tatras.Length; i++)
			{
				// Server replies of the form cd:<number> are parsed with the invariant culture, so
				// CD:0.31 gives 0.31; any other reply falls back to the local calculation.
				if (parseCds[i].ToLower().StartsWith("cd:"))
				{
					tatras[i].Cd = Convert.ToSingle(parseCds[i].Substring(3), CultureInfo.InvariantCulture);
				}
				else
				{	// calculate cd client side
					tatras[i].Cd = Galteto.CalculateCw(tatras[i]);
				}
			}

            // delete temporary files
			for (int i = 0; i < tatras.Length; i++)
			{
				var fi = new FileInfo(fileNames[i]);
				fi.Delete();
			}

		}
		else
		{
			// Offline, every flag stays false, so CalculationGui starts the race on its first
			// frame; only cars whose CdComputed is false are recalculated.
			jobsRunning = new bool[tatras.Length];

			for (int i = 0; i < tatras.Length; i++)
			{
				if (!tatras[i].CdComputed)
				{
					tatras[i].Cd = Galteto.CalculateCw(tatras[i]);
				}
			}

		}



	}

	void CalculationGui()
	{
		GUI.BeginGroup(new Rect(Screen.width / 2 - 150, Screen.height / 2 - 80, 300, 160));
		GUI.Box(new Rect(0, 0, 300, 160), "Calculation in Progress");

		int posY = CAPTION_OFFSET;
		// Reads exactly four flags, one per entry of tatras.
		GUI.Label(new Rect(TOP_OFFSET, posY, CALCULATION_TEXTFIELD_WIDTH, LABEL_HEIGHT), "Calculation of 1. Car.... " + (jobsRunning[0] ? "pending" : "finished"));
		posY += BUTTON_OFFSET;
		GUI.Label(new Rect(TOP_OFFSET, posY, CALCULATION_TEXTFIELD_WIDTH, LABEL_HEIGHT), "Calculation of 2. Car.... " + (jobsRunning[1] ? "pending" : "finished"));
		posY += BUTTON_OFFSET;
		GUI.Label(new Rect(TOP_OFFSET, posY, CALCULATION_TEXTFIELD_WIDTH, LABEL_HEIGHT), "Calculation of 3. Car.... " + (jobsRunning[2] ? "pending" : "finished"));
		posY += BUTTON_OFFSET;
		GUI.Label(new Rect(TOP_OFFSET, posY, CALCULATION_TEXTFIELD_WIDTH, LABEL_HEIGHT), "Calculation of 4. Car.... " + (jobsRunning[3] ? "pending" : "finished"));
		posY += BUTTON_OFFSET;

		GUI.EndGroup();

		if (!(jobsRunning[0] || jobsRunning[1] || jobsRunning[2] || jobsRunning[3]))
		{
			SetToStart();
		}
	}

	void ScoreGui()
	{
		// Sorted by ascending Cd, so the lowest Cd is listed first.
		var result = tatras.OrderBy(x => x.Cd).ToArray();

		GUI.BeginGroup(new Rect(Screen.width / 2 - 150, Screen.height / 2 - 95, 300, 195));
		GUI.Box(new Rect(0, 0, 300, 190), "Results");

		int posY = CAPTION_OFFSET;
		int place = 1;
		for (int i = 0; i < result.Length; i++)
		{
			GUI.Label(new Rect(TOP_OFFSET, posY, 260, LABEL_HEIGHT), place + ". " + result[i].Name + "  Cd=" + result[i].Cd);
			posY += BUTTON_OFFSET;

			// Equal Cd values share a place and the next distinct Cd takes the next number: Cd
			// 0.30, 0.30 and 0.35 are ranked 1, 1 and 2.
			if (i < result.Length - 1 && result[i].Cd != result[i+1].Cd)
			{
				place++;
			}
		}

		bool restartAction = GUI.Button(new Rect(2 * SIDE_OFFSET, 150, BUTTON_WIDTH, BUTTON_HEIGHT), "Restart");

		if (GUI.Button(new Rect(4 * TOP_OFFSET + BUTTON_WIDTH, 150, BUTTON_WIDTH, BUTTON_HEIGHT), "Exit"))
		{
			Application.Quit();
		}


		GUI.EndGroup();

		if (restartAction)
		{
			SetToLineup();
		}
	}

	void GameGui()
	{
		int posY = TOP_OFFSET;

		if (!GameIsStarted)
		{
			if (GUI.Button(new Rect(TOP_OFFSET, posY, BUTTON_WIDTH, BUTTON_HEIGHT), "Start"))
			{
				// Resetting the frame count restarts the light sequence at red.
				fRaceCount = 0;
				GameIsStarted = true;
				GameIsStopped = false;
				finishCam = false;
			}
		}
		else
		{
			if (GUI.Button(new Rect(TOP_OFFSET, posY, BUTTON_WIDTH, BUTTON_HEIGHT), "Stop"))
			{
				// Stop clears racing and parks the cars; Update then returns to the lineup once
				// all of them are parked.
				SetToRed();
				GameIsStopped = true;
				GameIsStarted = false;
				foreach (var galteto in tatras)
				{
					galteto.racing = false;
					galteto.Park();

				}
			}
		}
	}
}
