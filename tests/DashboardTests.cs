/*
 * Drives the dashboard's scene components one at a time. The components are angle mapping, device
 * animation from a haptic thread and pantograph solution, the haptic data provider, the
 * full-screen and overlay toggles, graphics toggling, node-tree position following, the pantograph
 * debugger, visualizer fading and application quit. Each test clears the shared scene and adds
 * components with Add, which takes an optional parent and field names paired with values. It then
 * advances frames or presses keys through Engine and checks the resulting values, using Near for
 * transforms and rotations.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Valvalix.DeviceDashboard;
using Valvalix.HardwareAPI.Unity;
using Valvalix.Models.NodeModel;
using Valvalix.Models.Pantograph;
using Valvalix.Models.Physical;
using Valvalix.Unity;
using Valvalix.Unity.NodeModel;
using Xunit;
using static Valvalix.Tests.DashboardScene;

namespace Valvalix.Tests
{
    public class DashboardTests
    {
        /// <summary>
        /// Each mapping in the array gets its own new transform, so its angle can be read back from
        /// that transform's rotation.
        /// </summary>
        private static AngleMapper Mapper(int count)
        {
            var mapper = Add<AngleMapper>();
            mapper.mappings = new AngleMapper.AngleMapping[count];
            for (var i = 0; i < count; i++)
            {
                mapper.mappings[i].transform = new GameObject().transform;
            }
            return mapper;
        }

        [Fact]
        public void AngleMapperTurnsItsAxisAndResetsToNeutral()
        {
            Clear();
            var mapper = Mapper(1);
            var joint = mapper.mappings[0].transform;
            // The starting X rotation is not kept: setting the value rebuilds the rotation about
            // the chosen axis alone.
            joint.localRotation = Quaternion.Euler(10f, 0f, 0f);
            mapper.mappings[0].axis = AngleMapper.Axis.Y;
            mapper.mappings[0].invert = true;
            mapper.mappings[0].neutral = 5f;

            // With axis Y and invert set, a value of 30 gives a rotation of -30 degrees about Y.
            mapper.mappings[0].value = 30f;
            Near(Quaternion.Euler(0f, -30f, 0f), joint.localRotation);

            // ResetToNeutral sets the value to neutral, 5, and the rotation follows to -5 about Y.
            mapper.mappings[0].ResetToNeutral();
            Assert.Equal(5f, mapper.mappings[0].value);
            Near(Quaternion.Euler(0f, -5f, 0f), joint.localRotation);
        }

        [Fact]
        public void DeviceAnimatorCopiesJointAnglesAndPantographSolution()
        {
            Clear();
            // The thread's first three joint angles feed the first three mappings; mappings 3 and
            // 4 are the passive joints named by index below.
            var thread = Add<HapticThread>();
            thread.jointAngles[0] = 10f;
            thread.jointAngles[1] = 20f;
            thread.jointAngles[2] = 30f;
            var visualizer = Add<NodeTreeVisualizer>();
            var pantograph = Add<PantographComponent>(visualizer.transform);
            var provider = Add<HapticThreadDataProvider>(("m_HapticThread", thread), ("m_Visualizer", visualizer), ("deviceRig", new GameObject().transform));
            var mapper = Mapper(5);
            Add<DeviceAnimator3DOF>(("dataProvider", provider), ("visualizer", visualizer), ("mapper", mapper),
                ("passiveJoint1Index", 3), ("passiveJoint2Index", 4), ("passiveJoint1Offset", 90f), ("passiveJoint2Offset", -90f));

            // Without a pantograph solution the passive mappings stay at 0.
            Engine.RunFrame();
            Assert.Equal(new[] { 10f, 20f, 30f, 0f, 0f }, System.Array.ConvertAll(mapper.mappings, m => m.value));

            // With a solution the passive angles get their offsets: 15 + 90 = 105 and 25 - 90 =
            // -65. Mapping 3 keeps the default axis, so 105 shows as a rotation about X.
            pantograph.solution = new PantographSolution { exists = true, passiveJoint1Angle = 15.0, passiveJoint2Angle = 25.0 };
            Engine.RunFrame();
            Assert.Equal(new[] { 10f, 20f, 30f, 105f, -65f }, System.Array.ConvertAll(mapper.mappings, m => m.value));
            Near(Quaternion.Euler(105f, 0f, 0f), mapper.mappings[3].transform.localRotation);

            // A default solution has exists false: the passive angles keep their last values while
            // the active ones still follow the thread.
            pantograph.solution = default;
            thread.jointAngles[0] = 40f;
            Engine.RunFrame();
            Assert.Equal(new[] { 40f, 20f, 30f, 105f, -65f }, System.Array.ConvertAll(mapper.mappings, m => m.value));
        }

        [Fact]
        public void HapticThreadDataProviderServesThreeAxesAndPushesOrientationWhileRunning()
        {
            Clear();
            // Each provider gets its own thread, turned 45 degrees about Y, and its own
            // visualizer; only runOnStart differs.
            HapticThreadDataProvider Provider(bool runOnStart, out HapticThread thread, out NodeTreeVisualizer visualizer)
            {
                thread = Add<HapticThread>();
                thread.orientation = Quaternion.Euler(0f, 45f, 0f);
                visualizer = Add<NodeTreeVisualizer>();
                return Add<HapticThreadDataProvider>(("m_HapticThread", thread), ("m_Visualizer", visualizer),
                    ("deviceRig", new GameObject().transform), ("m_RunOnStart", runOnStart));
            }
            var running = Provider(true, out var thread, out var visualizer);
            var idle = Provider(false, out _, out var idleVisualizer);
            thread.jointAngles[2] = 7f;
            thread.position = new Vector3(1f, 2f, 3f);
            var modified = 0;
            running.onModified.AddListener(() => modified++);

            // Angle values index the three joint angles and Length values index the position
            // components, so index 1 gives y = 2. Index 3, index -1 and a value type other than
            // float are refused.
            Assert.True(running.TryGetValue<Angle, float>(2, out var angle));
            Assert.Equal(7f, angle);
            Assert.True(running.TryGetValue<Length, float>(1, out var length));
            Assert.Equal(2f, length);
            Assert.False(running.TryGetValue<Angle, float>(3, out _));
            Assert.False(running.TryGetValue<Length, float>(-1, out _));
            Assert.False(running.TryGetValue<Angle, double>(0, out _));

            // The first frame starts the running provider's thread and registers the provider with
            // its visualizer. It also pushes the orientation to the visualizer and the rig and
            // raises onModified once.
            Engine.RunFrame();
            Assert.Equal(HapticThread.SimulationStatus.Running, thread.simulationStatus);
            Assert.Same(running, visualizer.dataProvider);
            Assert.Equal(thread.orientation, visualizer.orientation);
            Assert.Equal(thread.orientation, running.deviceRig.localRotation);
            Assert.Equal(1, modified);

            // The idle provider is registered too but pushes no orientation, so both stay at
            // identity.
            Assert.Same(idle, idleVisualizer.dataProvider);
            Assert.Equal(Quaternion.identity, idleVisualizer.orientation);
            Assert.Equal(Quaternion.identity, idle.deviceRig.localRotation);
        }

        [Fact]
        public void FullScreenToggleFollowsF11AndLeavesOnEscape()
        {
            Clear();
            // The screen starts windowed so the first Escape has nothing to leave.
            Screen.fullScreen = false;
            var minimize = new Sprite();
            var maximize = new Sprite();
            var toggle = Add<FullScreenToggle>(("image", Add<Image>()), ("minimizeSprite", minimize), ("maximizeSprite", maximize));
            var toggles = new List<bool>();
            var events = new List<string>();
            toggle.onToggle.AddListener(toggles.Add);
            toggle.onMaximize.AddListener(() => events.Add("max"));
            toggle.onMinimize.AddListener(() => events.Add("min"));

            // Escape while windowed changes nothing and fires no event, and the image shows the
            // maximize sprite.
            Engine.PressKey(Key.Escape);
            Engine.RunFrame();
            Assert.False(Screen.fullScreen);
            Assert.Same(maximize, toggle.image.sprite);

            // F11 enters full screen, swaps to the minimize sprite and fires onToggle(true) and
            // onMaximize.
            Engine.PressKey(Key.F11);
            Engine.RunFrame();
            Assert.True(Screen.fullScreen);
            Assert.Same(minimize, toggle.image.sprite);

            Engine.PressKey(Key.Escape);
            Engine.RunFrame();
            Assert.False(Screen.fullScreen);
            Assert.Same(maximize, toggle.image.sprite);
            // Exactly two toggles and two events over three key presses confirm that the first
            // Escape fired none.
            Assert.Equal(new[] { true, false }, toggles);
            Assert.Equal(new[] { "max", "min" }, events);
        }

        [Fact]
        public void HapticOverlayFadesOnHAndStopsRaycastsAtOnce()
        {
            Clear();
            var group = Add<CanvasGroup>();
            // A fade speed of 2 gives a full fade in half a second.
            Add<HapticOverlay>(("m_CanvasGroup", group), ("m_FadeSpeed", 2f));
            // A second overlay, as from a reloaded scene, destroys itself and leaves its group alone.
            var copy = Add<CanvasGroup>();
            Add<HapticOverlay>(("m_CanvasGroup", copy));
            // After one frame the first overlay is hidden and blocks no raycasts, while the copy's
            // group keeps alpha 1.
            Engine.RunFrame();
            Assert.Equal(0f, group.alpha);
            Assert.Equal(1f, copy.alpha);
            Assert.False(group.blocksRaycasts);

            // Sleeping first gives the next frame a nonzero deltaTime, so the size of the alpha
            // step can be checked.
            Thread.Sleep(20);
            Engine.PressKey(Key.H);
            Engine.RunFrame();
            // Alpha advances by deltaTime times the speed, clamped: a 0.02 s frame gives 0.04.
            // Raycasts and interaction turn on at once, before the fade completes.
            Assert.Equal(Mathf.Clamp01(Time.deltaTime * 2f), group.alpha);
            Assert.True(group.blocksRaycasts && group.interactable);
            Assert.True(RunUntil(() => group.alpha == 1f));

            Thread.Sleep(20);
            Engine.PressKey(Key.H);
            Engine.RunFrame();
            // Fading out, raycasts stop at once but interaction stays on until alpha reaches 0.
            Assert.Equal(Mathf.Clamp01(1f - Time.deltaTime * 2f), group.alpha);
            Assert.False(group.blocksRaycasts);
            Assert.True(group.interactable);
            Assert.True(RunUntil(() => group.alpha == 0f));
            Assert.False(group.interactable);
        }

        [Fact]
        public void GraphicsToggleSwitchesRenderersBelowIt()
        {
            Clear();
            var toggle = Add<GraphicsToggle>();
            var renderer = Add<Renderer>(toggle.transform);
            // The first frame hides renderers below the toggle; Show and Hide then take effect
            // without a frame.
            Engine.RunFrame();
            Assert.False(renderer.enabled);
            toggle.Show();
            Assert.True(renderer.enabled);
            toggle.Hide();
            Assert.False(renderer.enabled);
        }

        [Fact]
        public void NodeTreePositionConstraintFollowsItsFrameAfterEachRepopulate()
        {
            Clear();
            var visualizer = Add<NodeTreeVisualizer>();
            var first = Add<FrameComponent>();
            var second = Add<FrameComponent>();
            first.transform.position = new Vector3(1f, 2f, 3f);
            second.transform.position = new Vector3(4f, 5f, 6f);
            var follower = Add<NodeTreePositionConstraint>(("m_Visualizer", visualizer), ("m_Symbol", "tip"));

            // Builds a tree of base and tip frames and binds the tip to the given FrameComponent,
            // so each call repopulates the visualizer with a new frame for the same symbol.
            void Populate(FrameComponent frame)
            {
                var node = new FrameNode("tip");
                var context = new NodeTreeContext(null);
                context.Add(node, frame);
                visualizer.Populate(new NodeTree(new FrameNode("base"), node), context);
            }

            Populate(first);
            // UpdateGraphics on the bound frame moves the follower to it.
            first.UpdateGraphics();
            Near(first.transform.position, follower.transform.position);

            // After a repopulate and a frame the follower tracks the second frame, and updates
            // from the first no longer move it.
            Populate(second);
            Engine.RunFrame();
            Near(second.transform.position, follower.transform.position);
            first.transform.position = Vector3.zero;
            first.UpdateGraphics();
            Near(second.transform.position, follower.transform.position);

            // A destroyed constraint is called back by neither its frame nor a repopulate.
            var last = follower.transform.position;
            UnityEngine.Object.Destroy(follower.gameObject);
            second.transform.position = Vector3.one;
            second.UpdateGraphics();
            Populate(second);
            second.UpdateGraphics();
            Near(last, follower.transform.position);
        }

        [Fact]
        public void PantographDebuggerPlacesJointsFromResolvedValues()
        {
            Clear();
            var visualizer = Add<NodeTreeVisualizer>();
            var joints = new Transform[7];
            for (var i = 0; i < joints.Length; i++)
            {
                joints[i] = new GameObject().transform;
            }
            // m_PassiveLink2Length names a value absent from the dictionary, so one joint depends
            // on a value that does not resolve.
            Add<PantographDebugger>(("m_Visualizer", visualizer),
                ("m_ActiveJointDistance", "d"), ("m_ActiveLink1Length", "a1"), ("m_ActiveLink2Length", "a2"),
                ("m_PassiveLink1Length", "p1"), ("m_PassiveLink2Length", "missing"),
                ("m_ActiveJoint1Angle", "t1"), ("m_ActiveJoint2Angle", "t2"), ("m_PassiveJoint1Angle", "t3"),
                ("m_EndEffectorPosition", "e"),
                ("m_ActiveJoint1", joints[0]), ("m_ActiveJoint2", joints[1]), ("m_PassiveJoint1", joints[2]), ("m_PassiveJoint2", joints[3]),
                ("m_EndEffector1", joints[4]), ("m_EndEffector2", joints[5]), ("m_EndEffector", joints[6]));
            var values = new Dictionary<string, object>
            {
                ["d"] = new Length(0.2, LengthUnit.Meters), ["a1"] = new Length(0.3, LengthUnit.Meters),
                ["a2"] = new Length(0.4, LengthUnit.Meters), ["p1"] = new Length(0.5, LengthUnit.Meters),
                ["t1"] = new Angle(30.0, AngleUnit.Degrees), ["t2"] = new Angle(60.0, AngleUnit.Degrees),
                ["t3"] = new Angle(10.0, AngleUnit.Degrees), ["e"] = new Length2(0.1, 0.6, LengthUnit.Meters),
            };
            // The tree is empty; the debugger reads its values by name from the resolution context
            // built on the dictionary.
            visualizer.Populate(new NodeTree(), new NodeTreeContext(new ExpressionResolutionContext(values)));
            Engine.RunFrame();

            // Lengths place joints along local x: d puts active joint 2 at 0.2, a1 and a2 put the
            // passive joints at 0.3 and 0.4, and p1 puts end effector 1 at 0.5.
            Near(new Vector3(0.2f, 0f, 0f), joints[1].localPosition);
            // Angles turn joints about Y with the sign flipped: t1 of 30 gives -30, t2 of 60 gives
            // -60 and t3 of 10 gives -10.
            Near(Quaternion.Euler(0f, -30f, 0f), joints[0].localRotation);
            Near(Quaternion.Euler(0f, -60f, 0f), joints[1].localRotation);
            Near(new Vector3(0.3f, 0f, 0f), joints[2].localPosition);
            Near(new Vector3(0.4f, 0f, 0f), joints[3].localPosition);
            Near(Quaternion.Euler(0f, -10f, 0f), joints[2].localRotation);
            // No angle is given for passive joint 2, so it stays at identity.
            Near(Quaternion.identity, joints[3].localRotation);
            Near(new Vector3(0.5f, 0f, 0f), joints[4].localPosition);
            // End effector 2 stays at the origin because its length, missing, does not resolve.
            Near(Vector3.zero, joints[5].localPosition);
            // The 2D end-effector position (0.1, 0.6) maps to local x and z.
            Near(new Vector3(0.1f, 0f, 0.6f), joints[6].localPosition);
        }

        [Fact]
        public void VisualizerFadeScalesToZeroAndBack()
        {
            Clear();
            var visualizer = Add<NodeTreeVisualizer>();
            // The scale of 2 and the grid size of 0.5 are the values Hide drives to 0 and Show
            // brings back.
            visualizer.transform.localScale = new Vector3(2f, 2f, 2f);
            var grid = Add<UnitGrid>();
            grid.size = 0.5f;
            // Durations of 0.05 s let each fade finish quickly under RunUntil.
            var fade = Add<VisualizerFade>(("visualizer", visualizer), ("grid", grid), ("show", true),
                ("initialState", 1f), ("inDuration", 0.05f), ("outDuration", 0.05f));
            Engine.RunFrame();

            fade.Hide();
            Assert.True(RunUntil(() => grid.size == 0f));
            Near(Vector3.zero, visualizer.transform.localScale);

            fade.Show();
            Assert.True(RunUntil(() => grid.size == 0.5f));
            Near(new Vector3(2f, 2f, 2f), visualizer.transform.localScale);
        }

        /// <summary>
        /// Calls Quit on the third Update and counts frames, so the test can tell which frame the
        /// loop stopped on.
        /// </summary>
        private class QuitButtonClick : MonoBehaviour
        {
            public ApplicationQuit button;
            public int frames;

            private void Update()
            {
                if (++frames == 3)
                {
                    button.Quit();
                }
            }
        }

        [Fact]
        public void ApplicationQuitEndsTheFrameLoop()
        {
            // The loop runs on another task, so a loop that never ends fails the five-second wait
            // instead of blocking the test. A result of 3 means it ended in the frame where Quit
            // was called.
            var loop = Task.Run(() =>
            {
                Clear();
                var click = Add<QuitButtonClick>(("button", Add<ApplicationQuit>()));
                Engine.Run(200);
                return click.frames;
            });
            Assert.True(loop.Wait(5000));
            Assert.Equal(3, loop.Result);
        }
    }
}
