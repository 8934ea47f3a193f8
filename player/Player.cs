// The console player, a stand-in for the Unity player: it builds the scene the scripts look up (Unity's scene
// file is not written), runs the frames at 50 a second with a plain stand-in for Unity's physics, prints the
// GUI as text whenever it changes, and takes typed clicks, one command a line, from standard input.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using Assets.Script;
using UnityEngine;

/// <summary>
/// Builds the scene once, then each Frame sends Start the first time, steps the cars, and sends
/// Update and OnGUI to the scripts in the order they were added.
/// </summary>
public class Player
{
    // the placeholder box of each body part, in the car's space, and the centres of its wheels
    private static readonly Vector3 BoxMin = new Vector3(-0.9f, -0.55f, -2.3f);
    private static readonly Vector3 BoxMax = new Vector3(0.9f, 1.0f, 2.3f);
    /// <summary>
    /// Two triangles per face of the box, indexing the eight corners built in AddCar; the first, 0,
    /// 1, 3, lies on the face x = BoxMin.x.
    /// </summary>
    private static readonly int[] BoxTriangles = { 0, 1, 3, 0, 3, 2, 4, 6, 7, 4, 7, 5, 0, 4, 5, 0, 5, 1, 2, 3, 7, 2, 7, 6, 0, 2, 6, 0, 6, 4, 1, 5, 7, 1, 7, 3 };
    /// <summary>
    /// Front-left, front-right, rear-left, rear-right, as AddCar hands them to ccar; both wheel
    /// name lists index this array, so each needs exactly four names.
    /// </summary>
    private static readonly Vector3[] WheelCenters =
        {
            new Vector3(-0.8f, -0.25f, 1.6f), new Vector3(0.8f, -0.25f, 1.6f), new Vector3(-0.8f, -0.25f, -1.6f), new Vector3(0.8f, -0.25f, -1.6f)
        };

    /// <summary>
    /// Index i names lights[i], both in its Spotlight_ object name and in Frame's "lights:" line.
    /// </summary>
    private static readonly string[] LightColors = { "red", "yellow", "green" };

    private readonly List<MonoBehaviour> scripts = new List<MonoBehaviour>();
    private readonly Dictionary<GameObject, WheelCollider[]> cars = new Dictionary<GameObject, WheelCollider[]>();
    private readonly Light[] lights;
    private bool started;

    public Player()
    {
        lights = LightColors.Select(c => new GameObject("Spotlight_" + c).AddComponent<Light>()).ToArray();
        foreach (var light in lights)
        {
            light.enabled = false;
        }
        scripts.Add(new GameObject("Main Camera").AddComponent<MouseLook>());
        for (var i = 0; i < 4; i++)
        {
            AddCar("galteto" + i);
        }
        scripts.Add(new GameObject("GUI").AddComponent<Gui_Button>());
    }

    private void AddCar(string name)
    {
        var car = new GameObject(name);
        car.AddComponent<Rigidbody>();
        foreach (var part in Names("BodyNames"))
        {
            var mesh = new Mesh();
            // Bit 4 of corner i picks max x, bit 2 max y and bit 1 max z: corner 6, binary 110, is
            // (0.9, 1.0, -2.3).
            mesh.vertices = Enumerable.Range(0, 8).Select(i => new Vector3(
                (i & 4) == 0 ? BoxMin.x : BoxMax.x, (i & 2) == 0 ? BoxMin.y : BoxMax.y, (i & 1) == 0 ? BoxMin.z : BoxMax.z)).ToArray();
            mesh.SetTriangles(BoxTriangles, 0);
            var body = Child(car, part, Vector3.zero);
            body.AddComponent<MeshFilter>().mesh = mesh;
            body.AddComponent<Renderer>().materials = new[] { new Material { name = "body_stribro_mat (Instance)" } };
        }
        var wheels = Names("WheelNames").Select((n, i) => Child(car, n, WheelCenters[i]).transform).ToArray();
        var colliders = Names("WheelColliderNames").Select((n, i) => Child(car, n, WheelCenters[i]).AddComponent<WheelCollider>()).ToArray();
        var c = car.AddComponent<ccar>();
        c.wheelFL = colliders[0];
        c.wheelFR = colliders[1];
        c.wheelRL = colliders[2];
        c.wheelRR = colliders[3];
        c.wheelFLTrans = wheels[0];
        c.wheelFRTrans = wheels[1];
        c.wheelRLTrans = wheels[2];
        c.wheelRRTrans = wheels[3];
        scripts.Add(c);
        cars[car] = colliders;
    }

    /// <summary>
    /// If the field is missing, GetField gives null and GetValue throws NullReferenceException.
    /// </summary>
    private static string[] Names(string field)
    {
        return (string[])typeof(Galteto).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
    }

    private static GameObject Child(GameObject parent, string name, Vector3 localPosition)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform);
        go.transform.localPosition = localPosition;
        return go;
    }

    // one frame: a physics step, Update of every script, then OnGUI; returns the screen as text
    public List<string> Frame()
    {
        if (!started)
        {
            started = true;
            Send("Start");
        }
        // Physics runs before Update, so scripts read this step's rpm, and the torques they set
        // act in the next frame.
        Step();
        Send("Update");
        GUI.drawn.Clear();
        Send("OnGUI");
        // With red and green on, the last line reads "lights: red green".
        var lit = string.Join(" ", LightColors.Where((c, i) => lights[i].enabled));
        return GUI.drawn.Concat(new[] { "lights: " + (lit == string.Empty ? "off" : lit) }).ToList();
    }

    // messages are found by name even when private; an exception is printed and the game goes on
    private void Send(string message)
    {
        foreach (var script in scripts)
        {
            var method = script.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            try
            {
                if (method != null)
                {
                    method.Invoke(script, null);
                }
            }
            catch (TargetInvocationException e)
            {
                // Only exceptions thrown inside the script are caught, and the other scripts still
                // get the message.
                Console.WriteLine(e.InnerException);
            }
        }
    }

    // a plain stand-in for Unity's physics, a mass of 1: the wheels push and brake along the car's forward
    private void Step()
    {
        var dt = Time.deltaTime;
        foreach (var car in cars)
        {
            var body = car.Key.rigidbody;
            var forward = car.Key.transform.rotation * new Vector3(0, 0, 1);
            // With a mass of 1, four wheels at torque 10 and radius 0.5 push with 80, adding 1.6
            // to the speed in a 0.02 s step.
            var v = body.velocity + forward * (car.Value.Sum(w => w.motorTorque / w.radius) * dt);
            var speed = Vector3.Dot(v, forward);
            // Braking stops at zero instead of reversing: at speed 1, four wheels braking at 20
            // with radius 0.5 remove min(1, 3.2) = 1.
            v = v - forward * (Math.Sign(speed) * Math.Min(Math.Abs(speed), car.Value.Sum(w => w.brakeTorque / w.radius) * dt));
            // Drag 1 keeps 98% of the velocity each step.
            body.velocity = v * (1 - body.drag * dt);
            car.Key.transform.position = car.Key.transform.position + body.velocity * dt;
            foreach (var wheel in car.Value)
            {
                // Forward speed per wheel circumference, per minute: π m/s on radius 0.5 is one
                // turn a second, or 60 rpm; moving backward gives a negative rpm.
                wheel.rpm = Vector3.Dot(body.velocity, forward) / (2 * (float)Math.PI * wheel.radius) * 60;
            }
        }
    }

    // a typed command waits for a screen that shows its control enabled
    private static bool Shows(List<string> screen, string command)
    {
        if (command.StartsWith("#"))
        {
            // The space in the key keeps "#1" from matching the line of field #10.
            var key = command.Split(' ')[0] + " ";
            return screen.Any(l => l.StartsWith(key) && !l.EndsWith(" (disabled)"));
        }
        // A disabled control's line ends in " (disabled)", so it never matches.
        return screen.Contains("[" + command + "]") || screen.Contains("[x] " + command) || screen.Contains("[ ] " + command);
    }

    public static void Main()
    {
        var player = new Player();
        var quit = false;
        Application.quitting += () => quit = true;
        var typed = new BlockingCollection<string>();
        // A background reader thread keeps frames running while a line is awaited and does not
        // hold the process open at exit.
        new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    if (line.Trim() != string.Empty)
                    {
                        typed.Add(line.Trim());
                    }
                }
                typed.CompleteAdding();
            }) { IsBackground = true }.Start();

        var shown = new List<string>();
        string waiting = null;
        var taken = false; // a control took a command in the last frame: this one shows what it did
        // Stops on Application.Quit, or when no command waits, input is closed and drained, and
        // the last frame took none, so the final command's effect is still printed.
        for (var frame = 1; !quit && !(waiting == null && typed.IsCompleted && !taken); frame++)
        {
            if (waiting == null && typed.TryTake(out waiting))
            {
                Console.WriteLine("> " + waiting);
            }
            // "mouse dx dy" moves the mouse axes for this one frame and never waits for a control.
            var mouse = waiting != null && waiting.StartsWith("mouse ");
            // A command is handed over only if the last printed screen shows its control enabled,
            // and never in the frame after one was taken, so each click's result is drawn before
            // the next.
            var handed = !taken && waiting != null && !mouse && Shows(shown, waiting);
            if (mouse)
            {
                var xy = waiting.Split(' ');
                Input.SetAxis("Mouse X", float.Parse(xy[1], CultureInfo.InvariantCulture));
                Input.SetAxis("Mouse Y", float.Parse(xy[2], CultureInfo.InvariantCulture));
                waiting = null;
            }
            else if (handed)
            {
                GUI.input = waiting.StartsWith("#") ? waiting.Split(' ')[0] : waiting;
                // Fields and sliders read the text after the first space: "#2 hello world" gives
                // "hello world".
                GUI.inputValue = waiting.Contains(' ') ? waiting.Substring(waiting.IndexOf(' ') + 1) : null;
            }

            var screen = player.Frame();
            // A control that takes the input sets GUI.input to null; otherwise the command stays
            // waiting and is offered again.
            taken = handed && GUI.input == null;
            if (taken)
            {
                waiting = null;
            }
            GUI.input = null;
            Input.SetAxis("Mouse X", 0);
            Input.SetAxis("Mouse Y", 0);
            if (!screen.SequenceEqual(shown))
            {
                Console.WriteLine("----- frame " + frame);
                screen.ForEach(Console.WriteLine);
                shown = screen;
            }
            // 20 ms between frames gives about 50 a second, matching Time.deltaTime, plus each
            // frame's own time.
            Thread.Sleep(20);
        }
    }
}
