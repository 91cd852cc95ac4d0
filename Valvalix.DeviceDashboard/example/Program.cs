// The dashboard's start: does Unity's part on the engine stand-in. It builds the dashboard scene,
// runs its frames and reads typed lines as the user's keys and clicks.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Valvalix.HardwareAPI.Unity;
using Valvalix.Models.NodeModel;
using Valvalix.Models.Pantograph;
using Valvalix.Models.Physical;
using Valvalix.Unity;
using Valvalix.Unity.NodeModel;

namespace Valvalix.DeviceDashboard.Example
{
    /// <summary>
    /// The dashboard scene's objects that the host and the status line reach.
    /// </summary>
    public class DashboardScene
    {
        /// <summary>
        /// Shared by the tool manager and by the status line, which queries it for each tool's
        /// details.
        /// </summary>
        public SerialPortProvider serialPortProvider;
        public WirelessToolManager toolManager;
        /// <summary>
        /// The port selector's dropdown. The port command sets its value, and the status line
        /// prints its options.
        /// </summary>
        public Dropdown dropdown;
        /// <summary>
        /// The joints command copies three angles into this thread's jointAngles.
        /// </summary>
        public HapticThread hapticThread;
        /// <summary>
        /// Holds five mappings, whose values the status line prints as its joints.
        /// </summary>
        public AngleMapper mapper;
        public NodeTreeVisualizer visualizer;
        public VisualizerFade visualizerFade;
        /// <summary>
        /// The haptic overlay's canvas group, set into its private field by reflection; the status
        /// line prints its alpha.
        /// </summary>
        public CanvasGroup overlay;
        public MaterialMapper materialMapper;
        /// <summary>
        /// Filled under the keys light and dark; the materials command applies the set named by its
        /// second word.
        /// </summary>
        public Dictionary<string, MaterialSet> materialSets = new Dictionary<string, MaterialSet>();
        /// <summary>
        /// The quit command calls its Quit, and the reader thread sends that command itself when
        /// input ends.
        /// </summary>
        public ApplicationQuit quit;

        /// <summary>
        /// Builds the scene in the calling thread's scene as a scene load would: objects under an
        /// inactive root, serialized fields set, then the root activated (Awake, OnEnable) and the
        /// visualizer handed its node tree.
        /// </summary>
        public static DashboardScene Build()
        {
            var scene = new DashboardScene();
            var root = new GameObject();
            // The root is deactivated before any component is added, so no Awake or OnEnable runs
            // against an unset field. DeviceManager.OnEnable, for one, subscribes through
            // serialPortProvider, which is only assigned further down.
            root.SetActive(false);
            var r = root.transform;

            scene.serialPortProvider = Add<SerialPortProvider>(r);

            var selector = Add<SerialPortSelector>(r);
            scene.dropdown = selector.gameObject.AddComponent<Dropdown>();
            // A private field, so it is set by reflection; the scene also keeps the dropdown for
            // the port command and the status line.
            Set(selector, "m_PortNameDropdown", scene.dropdown);

            scene.hapticThread = Add<HapticThread>(r);
            scene.visualizer = Add<NodeTreeVisualizer>(r);
            var dataProvider = Add<HapticThreadDataProvider>(r);
            Set(dataProvider, "m_Visualizer", scene.visualizer);
            Set(dataProvider, "m_HapticThread", scene.hapticThread);
            Set(dataProvider, "m_RunOnStart", true);
            // An empty object under the root; the five mapped joints are made as its children.
            dataProvider.deviceRig = Make(r).transform;

            // The tool prefab: inactive, its graphics a toggle over one renderer.
            scene.toolManager = Add<WirelessToolManager>(r);
            var prefab = Make(scene.toolManager.transform);
            // Stays inactive when the root is activated at the end of Build, because activating a
            // parent does not activate a child that was itself set inactive.
            prefab.SetActive(false);
            var tool = prefab.AddComponent<WirelessTool>();
            tool.graphics = prefab.AddComponent<GraphicsToggle>();
            tool.dataProvider = dataProvider;
            // The renderer sits on a child. The status line finds it with GetComponentInChildren
            // to print shown or hidden.
            Make(prefab.transform).AddComponent<Renderer>();
            scene.toolManager.serialPortProvider = scene.serialPortProvider;
            scene.toolManager.devicePrefab = prefab;

            // Five joints on the device rig: three active, two passive from the pantograph solution.
            scene.mapper = Add<AngleMapper>(r);
            // Each mapping gets its own child of the rig and turns about Y. Of indices 0 to 4, the
            // animator takes the last two for the passive joints.
            scene.mapper.mappings = Enumerable.Range(0, 5)
                .Select(i => new AngleMapper.AngleMapping { transform = Make(dataProvider.deviceRig).transform, axis = AngleMapper.Axis.Y })
                .ToArray();
            // A fixed solution under the visualizer, marked as existing, with passive angles of 60
            // and 120 degrees.
            Add<PantographComponent>(scene.visualizer.transform).solution =
                new PantographSolution { exists = true, passiveJoint1Angle = 60.0, passiveJoint2Angle = 120.0 };
            var animator = Add<DeviceAnimator3DOF>(r);
            animator.dataProvider = dataProvider;
            animator.visualizer = scene.visualizer;
            animator.mapper = scene.mapper;
            animator.passiveJoint1Index = 3;
            animator.passiveJoint2Index = 4;

            // The pantograph's joints, each binding named by its value in the resolution context.
            var debugger = Add<PantographDebugger>(r);
            Set(debugger, "m_Visualizer", scene.visualizer);
            var basePlate = Make(r).transform;
            // Built parent first, since each child looks up its parent by key. Each passive joint
            // hangs under its active joint, each side's end effector under its passive joint, and
            // the shared end effector under the base plate.
            var joints = new Dictionary<string, Transform> { ["ActiveJoint1"] = Make(basePlate).transform, ["ActiveJoint2"] = Make(basePlate).transform };
            joints["PassiveJoint1"] = Make(joints["ActiveJoint1"]).transform;
            joints["PassiveJoint2"] = Make(joints["ActiveJoint2"]).transform;
            joints["EndEffector1"] = Make(joints["PassiveJoint1"]).transform;
            joints["EndEffector2"] = Make(joints["PassiveJoint2"]).transform;
            joints["EndEffector"] = Make(basePlate).transform;
            // The field name is m_ plus the key, so each key must match a debugger field exactly.
            // GetField returns null for an unknown name, and SetValue on that null throws.
            foreach (var joint in joints)
            {
                Set(debugger, "m_" + joint.Key, joint.Value);
            }

            // Lengths are in meters and angles in degrees. The end effector position (0.02, 0.1)
            // matches the frame's local x and z set below.
            var values = new Dictionary<string, object>
            {
                ["ActiveJointDistance"] = new Length(0.04, LengthUnit.Meters),
                ["ActiveLink1Length"] = new Length(0.06, LengthUnit.Meters),
                ["ActiveLink2Length"] = new Length(0.06, LengthUnit.Meters),
                ["PassiveLink1Length"] = new Length(0.08, LengthUnit.Meters),
                ["PassiveLink2Length"] = new Length(0.08, LengthUnit.Meters),
                ["ActiveJoint1Angle"] = new Angle(120.0, AngleUnit.Degrees),
                ["ActiveJoint2Angle"] = new Angle(60.0, AngleUnit.Degrees),
                ["PassiveJoint1Angle"] = new Angle(-60.0, AngleUnit.Degrees),
                ["PassiveJoint2Angle"] = new Angle(60.0, AngleUnit.Degrees),
                ["EndEffectorPosition"] = new Length2(0.02, 0.1, LengthUnit.Meters)
            };
            // Each field receives the key string itself, not the value; the value stays under that
            // key in the resolution context.
            foreach (var name in values.Keys)
            {
                Set(debugger, "m_" + name, name);
            }

            // A small node tree: one frame, followed by a position constraint.
            var node = new FrameNode("EndEffector");
            var frame = Add<FrameComponent>(scene.visualizer.transform);
            // The end effector position with its second coordinate on z: (0.02, 0.1) becomes
            // (0.02, 0, 0.1).
            frame.transform.localPosition = new Vector3(0.02f, 0f, 0.1f);
            var context = new NodeTreeContext(new ExpressionResolutionContext(values));
            context.Add(node, frame);
            var constraint = Add<NodeTreePositionConstraint>(r);
            Set(constraint, "m_Visualizer", scene.visualizer);
            // The constraint finds its node by symbol, taken from the same node that the context
            // and the tree hold.
            Set(constraint, "m_Symbol", node.symbol);

            scene.visualizerFade = Add<VisualizerFade>(r);
            scene.visualizerFade.visualizer = scene.visualizer;
            scene.visualizerFade.grid = Add<UnitGrid>(r);
            // Shown from the start. The visualizer command sets show, and the status line prints
            // the visualizer's x scale.
            scene.visualizerFade.show = true;
            scene.visualizerFade.initialState = 1f;

            var fullScreen = Add<FullScreenToggle>(r);
            fullScreen.image = fullScreen.gameObject.AddComponent<Image>();
            fullScreen.minimizeSprite = new Sprite();
            fullScreen.maximizeSprite = new Sprite();

            var overlay = Add<HapticOverlay>(r);
            scene.overlay = overlay.gameObject.AddComponent<CanvasGroup>();
            Set(overlay, "m_CanvasGroup", scene.overlay);

            // Two tagged renderers, the second by its second submesh, and two material sets.
            scene.materialMapper = Add<MaterialMapper>(r);
            var keys = new[] { ScriptableObject.CreateInstance<MaterialSetKey>(), ScriptableObject.CreateInstance<MaterialSetKey>() };
            Add<MaterialTag>(scene.materialMapper.transform).key = keys[0];
            var tip = Add<MaterialTag>(scene.materialMapper.transform);
            tip.key = keys[1];
            tip.submesh = true;
            tip.submeshIndex = 1;
            // Two material slots, so submesh index 1 exists on the tip's renderer.
            tip.GetComponent<Renderer>().sharedMaterials = new Material[2];
            foreach (var name in new[] { "light", "dark" })
            {
                var set = ScriptableObject.CreateInstance<MaterialSet>();
                // Both sets map both keys, each to its own new material, so the two sets differ
                // only in their material objects.
                set.pairs = keys.Select(key => new MaterialMapping { key = key, material = new Material() }).ToList();
                scene.materialSets[name] = set;
            }

            scene.quit = Add<ApplicationQuit>(r);

            // Awake and OnEnable run now across the whole tree, with every field above already
            // set; the inactive tool prefab is left out.
            root.SetActive(true);
            scene.visualizer.Populate(new NodeTree(node), context);
            return scene;
        }

        private static GameObject Make(Transform parent)
        {
            var gameObject = new GameObject();
            gameObject.transform.parent = parent;
            return gameObject;
        }

        /// <summary>
        /// Each component gets a new object of its own under the given parent.
        /// </summary>
        private static T Add<T>(Transform parent) where T : Component => Make(parent).AddComponent<T>();

        /// <summary>
        /// Sets a serialized field, private ones included, as a scene load does.
        /// </summary>
        private static void Set(object target, string field, object value) =>
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(target, value);
    }

    /// <summary>
    /// The host's part in the frame loop: applies typed lines and prints the status line once a
    /// second. Its object is made first, so its Update runs first in each frame and a key it
    /// presses is read by the others in that frame.
    /// </summary>
    public class Host : MonoBehaviour
    {
        /// <summary>
        /// Printed at start and after any line that no case handles.
        /// </summary>
        private const string Commands =
            "commands: F11 | Escape | H | quit | calibrate | userdata BYTE... | port NAME | materials light|dark | visualizer show|hide | joints A B C";

        public DashboardScene scene;

        /// <summary>
        /// Written by the console reader thread and drained by Update on the frame thread, which is
        /// why it is a concurrent queue.
        /// </summary>
        public readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();

        /// <summary>
        /// Runs from the host's construction, and Update restarts it at each print. Prints are
        /// therefore at least a second apart and fall on the first frame after each second.
        /// </summary>
        private readonly Stopwatch m_Clock = Stopwatch.StartNew();

        public static void Main()
        {
            // Makes the number formats in the status line, such as 0.0 in Round, use a dot as the
            // decimal separator whatever the machine's locale.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            var host = new GameObject().AddComponent<Host>();
            // Set before the frame loop starts, so Update never meets a null scene.
            host.scene = DashboardScene.Build();
            // A background thread, so a reader blocked in ReadLine does not keep the process alive
            // once the frame loop returns.
            new Thread(() =>
            {
                // ReadLine returns null at end of input. The loop then stops, and the queued quit
                // ends the program as if it had been typed.
                for (string line; (line = Console.ReadLine()) != null;)
                {
                    host.lines.Enqueue(line);
                }

                host.lines.Enqueue("quit");
            }) { IsBackground = true }.Start();

            Console.WriteLine(Commands);
            Engine.Run(60);
        }

        private void Update()
        {
            // All pending lines run in this frame, in arrival order. Splitting drops empty words,
            // so extra spaces are harmless and an empty line gives no words.
            while (lines.TryDequeue(out var line))
            {
                Execute(line.Split(' ', StringSplitOptions.RemoveEmptyEntries));
            }

            if (m_Clock.ElapsedMilliseconds >= 1000)
            {
                m_Clock.Restart();
                Console.WriteLine(Status());
            }
        }

        private void Execute(string[] words)
        {
            var tools = scene.toolManager.devices.Values;
            // An empty line gives null here, which matches no case. A case whose when-clause fails
            // falls on to the later cases, and a line that none match prints the help.
            switch (words.FirstOrDefault())
            {
                case "quit":
                    scene.quit.Quit();
                    return;
                case "calibrate":
                    foreach (var tool in tools)
                    {
                        tool.CalibrateOrientation();
                    }
                    return;
                // Each word after the first must parse as 0 to 255, so userdata 1 2 300 prints the
                // help. A bare userdata gives an empty array and still reaches every tool.
                case "userdata" when Numbers<byte>(words) is { } bytes:
                    foreach (var tool in tools)
                    {
                        tool.SetUserData(bytes);
                    }
                    return;
                // Matches option text exactly. FindIndex returns -1 when nothing matches, which
                // fails the >= 0 test.
                case "port" when words.Length == 2 && scene.dropdown.options.FindIndex(o => o.text == words[1]) is var index and >= 0:
                    scene.dropdown.value = index;
                    return;
                case "materials" when words.Length == 2 && scene.materialSets.TryGetValue(words[1], out var set):
                    scene.materialMapper.Apply(set);
                    return;
                // show sets true and hide sets false; any other word prints the help.
                case "visualizer" when words.Length == 2 && words[1] is "show" or "hide":
                    scene.visualizerFade.show = words[1] == "show";
                    return;
                // Needs exactly three numbers, copied into the first three slots; joints 1 2, or
                // four numbers, prints the help.
                case "joints" when Numbers<float>(words) is { Length: 3 } angles:
                    angles.CopyTo(scene.hapticThread.jointAngles, 0);
                    return;
                // Any single word that names a Key member, except None. Enum.IsDefined compares
                // names case-sensitively, so H presses a key but h prints the help, and a numeric
                // word is never taken as a name.
                case { } key when words.Length == 1 && key != nameof(Key.None) && Enum.IsDefined(typeof(Key), key):
                    Engine.PressKey(Enum.Parse<Key>(key));
                    return;
            }

            Console.WriteLine(Commands);
        }

        private static T[] Numbers<T>(string[] words) where T : IParsable<T>
        {
            // One slot per word after the command word, and no slots when there are none.
            var values = new T[words.Length - 1];
            for (var i = 0; i < values.Length; i++)
            {
                // The first word that fails to parse makes the whole result null.
                if (!T.TryParse(words[i + 1], CultureInfo.InvariantCulture, out values[i]))
                {
                    return null;
                }
            }

            return values;
        }

        private string Status()
        {
            // The selected option is bracketed: options COM1 and COM3 with value 1 give ports COM1
            // [COM3]. With no options, the list reads none.
            var ports = scene.dropdown.options.Select((o, i) => i == scene.dropdown.value ? $"[{o.text}]" : o.text).DefaultIfEmpty("none");
            var tools = scene.toolManager.devices.Select(pair =>
            {
                // details may be null, and the id then prints as empty.
                var (_, details) = scene.serialPortProvider.Query(pair.Key);
                var tool = pair.Value;
                return $"tool {pair.Key} id {details?.info.deviceId} rotation {Euler(tool.transform.localRotation)} " +
                       $"{(tool.GetComponentInChildren<Renderer>().enabled ? "shown" : "hidden")} {tool.actualFrequency}/s";
            }).DefaultIfEmpty("no tools");
            return $"ports {string.Join(" ", ports)} | {string.Join(" | ", tools)} | full screen {(Screen.fullScreen ? "on" : "off")} | " +
                   $"overlay {scene.overlay.alpha:0.00} | joints {string.Join(" ", scene.mapper.mappings.Select(m => Round(m.value)))} | " +
                   $"visualizer {scene.visualizer.transform.localScale.x:0.00}";
        }

        /// <summary>
        /// Euler angles in Unity's order (Z, then X, then Y), in degrees.
        /// </summary>
        private static string Euler(Quaternion q)
        {
            double Deg(double radians) => radians * 180.0 / Math.PI;
            // The arcsine's argument is clamped to -1..1, because rounding can push it just past
            // that range and Math.Asin would then return NaN.
            var x = Deg(Math.Asin(Math.Clamp(2.0 * (q.w * q.x - q.y * q.z), -1.0, 1.0)));
            // For a 90-degree turn about Y, q = (0, 0.7071, 0, 0.7071): x = asin 0 = 0, y =
            // atan2(1, 0) = 90 and z = atan2(0, 1) = 0, printed as (0.0, 90.0, 0.0).
            var y = Deg(Math.Atan2(2.0 * (q.w * q.y + q.x * q.z), 1.0 - 2.0 * (q.x * q.x + q.y * q.y)));
            var z = Deg(Math.Atan2(2.0 * (q.w * q.z + q.x * q.y), 1.0 - 2.0 * (q.x * q.x + q.z * q.z)));
            return $"({Round(x)}, {Round(y)}, {Round(z)})";
        }

        /// <summary>
        /// One decimal, without a minus sign on zero.
        /// </summary>
        private static string Round(double value) => (Math.Round(value, 1) + 0.0).ToString("0.0");
    }
}
