/*
 * Exercises the serial side of the device dashboard in a headless scene: material mapping, the
 * object-type attribute, the port selector, the port provider with the tool manager, and the
 * wireless tool. Each test clears the shared scene, builds objects through the DashboardScene
 * helpers, and moves it forward with Engine.RunFrame or RunUntil, which waits on a condition. The
 * port tests point VALVALIX_SERIAL_PORTS at temporary files or simulated Device paths. Each clears
 * the variable in finally and cancels, waits on and disposes every device task it started. Capture
 * redirects the console so a test can wait on logged text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using Valvalix.DeviceDashboard;
using Valvalix.DeviceDashboard.UI;
using Valvalix.Unity.NodeModel;
using WirelessToolDevice;
using Xunit;
using static Valvalix.Tests.DashboardScene;
using SerialPort = Valvalix.IO.Ports.SerialPort;

namespace Valvalix.Tests
{
    /// <summary>
    /// Tests that set VALVALIX_SERIAL_PORTS or read the console; this collection runs alone.
    /// </summary>
    [Collection("VALVALIX_SERIAL_PORTS")]
    public class DashboardSerialTests
    {
        /// <summary>
        /// Runs until with the console (error or out) going to a text it can read.
        /// </summary>
        private static string Capture(bool error, Func<Func<string>, bool> until)
        {
            // The console is redirected to this buffer through a synchronized wrapper, because
            // until may poll the text while other threads are writing to it.
            var text = new StringWriter();
            var writer = TextWriter.Synchronized(text);
            string Text()
            {
                // Reading under the wrapper's lock keeps ToString from running in the middle of a
                // write made through it.
                lock (writer)
                {
                    return text.ToString();
                }
            }
            // The stream in use is saved first so finally can restore it even when until throws or
            // its assert fails; otherwise later tests would keep writing into this buffer.
            var original = error ? Console.Error : Console.Out;
            if (error) Console.SetError(writer); else Console.SetOut(writer);
            try
            {
                // until receives the reader rather than a snapshot, so it can poll the growing
                // text; a false result fails the test here.
                Assert.True(until(Text));
                // The returned text holds everything logged up to the end of until.
                return Text();
            }
            finally
            {
                if (error) Console.SetError(original); else Console.SetOut(original);
            }
        }

        /// <summary>
        /// Builds a tool on an inactive object so the graphics toggle, the renderer and the binding
        /// to path and id are all in place before the object becomes active.
        /// </summary>
        private static WirelessTool Tool(string path, ushort deviceId)
        {
            var gameObject = new GameObject();
            gameObject.SetActive(false);
            var tool = gameObject.AddComponent<WirelessTool>();
            tool.graphics = gameObject.AddComponent<GraphicsToggle>();
            gameObject.AddComponent<Renderer>();
            tool.Bind(path, deviceId);
            gameObject.SetActive(true);
            // One frame lets the newly active tool run its startup before the caller starts
            // polling it.
            Engine.RunFrame();
            return tool;
        }

        [Fact]
        public void MaterialMapperAppliesASetToTagsAndLogsFailures()
        {
            Clear();
            var key = ScriptableObject.CreateInstance<MaterialSetKey>();
            var old = new Material();
            var material = new Material();
            var mapper = Add<MaterialMapper>();
            // Adds a tag under the mapper with the given key, submesh flag and index, and gives
            // its renderer two slots that both hold the old material.
            Renderer Tag(MaterialSetKey tagKey, bool submesh, int index)
            {
                var tag = Add<MaterialTag>(mapper.transform, ("key", tagKey), ("submesh", submesh), ("submeshIndex", index));
                var renderer = tag.GetComponent<Renderer>();
                renderer.sharedMaterials = new[] { old, old };
                return renderer;
            }
            // Four cases: a whole-renderer tag, a submesh index of 5 past the two slots, a submesh
            // index of 1, and a tag whose key is a different instance.
            var whole = Tag(key, false, 0);
            var outOfRange = Tag(key, true, 5);
            var submesh = Tag(key, true, 1);
            var other = Tag(ScriptableObject.CreateInstance<MaterialSetKey>(), false, 0);
            var set = ScriptableObject.CreateInstance<MaterialSet>();
            // The set maps only key, so the tag made with a fresh key in other has no entry.
            set.pairs.Add(new MaterialMapping { key = key, material = material });

            // Both calls run while standard error is captured, so the failures they log can be
            // checked afterwards.
            var log = Capture(true, _ =>
            {
                mapper.Apply(set);
                mapper.Apply(null);
                return true;
            });
            // The out-of-range index is logged rather than thrown out of Apply, and the submesh
            // tag still gets its material, so one bad tag does not stop the others.
            Assert.Contains("IndexOutOfRangeException", log);
            Assert.Contains("Cannot apply a null set.", log);
            // A whole-renderer tag (submesh false, index 0) replaces only the first of the two
            // slots, while the submesh tag with index 1 replaces only the second.
            Assert.Equal(new[] { material, old }, whole.sharedMaterials);
            Assert.Equal(new[] { old, old }, outOfRange.sharedMaterials);
            Assert.Equal(new[] { old, material }, submesh.sharedMaterials);
            Assert.Equal(new[] { old, old }, other.sharedMaterials);
        }

        [Fact]
        public void ObjectTypesAttributeAcceptsListedTypesAndLogsBadOnes()
        {
            Clear();
            // Listed types may be classes or interfaces; null counts as accepted, and an object
            // matching neither listed type, such as a Material, does not.
            var attribute = new ObjectTypesAttribute(typeof(Renderer), typeof(IDataProvider));
            Assert.True(attribute.Accepts<UnityEngine.Object>(null));
            Assert.True(attribute.Accepts(new GameObject().AddComponent<Renderer>()));
            Assert.True(attribute.Accepts(new GameObject().AddComponent<HapticThreadDataProvider>()));
            Assert.False(attribute.Accepts(new Material()));

            ObjectTypesAttribute bad = null;
            // Construction happens inside Capture so the error logged for the unsuitable type is
            // caught; the lambda also keeps the instance for the next assert.
            var log = Capture(true, _ => (bad = new ObjectTypesAttribute(typeof(string))) != null);
            Assert.Contains("type String, but String is not", log);
            // The bad type is logged but still kept in types.
            Assert.True(bad.types.Contains(typeof(string)));
            // Clearing again removes the objects made for the Accepts checks.
            Clear();
        }

        [Fact]
        public void SerialPortSelectorFollowsPortsAndPreference()
        {
            Clear();
            // The two temporary files serve as port paths and are deleted in finally.
            var a = Path.GetTempFileName();
            var b = Path.GetTempFileName();
            try
            {
                Environment.SetEnvironmentVariable("VALVALIX_SERIAL_PORTS", a);
                var key = Guid.NewGuid().ToString();
                // The preference is stored under the root key joined by a colon to this selector's
                // instance key; a fresh GUID keeps it apart from other runs.
                var prefsKey = $"{SerialPortSelector.PORT_NAME_PLAYER_PREFS_ROOT_KEY}:{key}";
                PlayerPrefs.SetString(prefsKey, b);
                var dropdown = Add<Dropdown>();
                var selector = Add<SerialPortSelector>(("m_PortNameDropdown", dropdown), ("m_PlayerPrefsInstanceKey", key), ("m_Initialized", true));
                var selected = new List<string>();
                selector.onSelectPort.AddListener(selected.Add);
                string[] Options() => dropdown.options.Select(o => o.text).ToArray();

                // With only a listed, the preferred b is absent, so the first option is chosen and
                // reported exactly once.
                Engine.RunFrame();
                Assert.Equal(SerialPort.GetPortNames(), Options());
                Assert.Equal(new[] { Options()[0] }, selected);

                // Once b appears, the selector moves to the preferred port, reports it and shows
                // its index in the dropdown.
                Environment.SetEnvironmentVariable("VALVALIX_SERIAL_PORTS", a + Path.PathSeparator + b);
                Engine.RunFrame();
                Assert.Equal(SerialPort.GetPortNames(), Options());
                Assert.Equal(b, selected.Last());
                Assert.Equal(Array.IndexOf(Options(), b), dropdown.value);

                // A user change is reported at once, without a frame, and deactivating the
                // selector stores the chosen port under the preference key.
                dropdown.value = Array.IndexOf(Options(), a);
                Assert.Equal(a, selected.Last());
                selector.gameObject.SetActive(false);
                Assert.Equal(a, PlayerPrefs.GetString(prefsKey));
            }
            finally
            {
                // Cleanup resets the variable and deletes the files even after a failed assert, so
                // later tests in this collection see no stale ports.
                Environment.SetEnvironmentVariable("VALVALIX_SERIAL_PORTS", null);
                File.Delete(a);
                File.Delete(b);
                Clear();
            }
        }

        [Fact]
        public void SerialPortProviderAcceptsTheToolAndTheManagerMakesOne()
        {
            Clear();
            // The id 4660 is what the query details and the bound tool are expected to report.
            var device = new Device(4660, 1, 0f, 0f, 0f, 1f);
            var cancel = new CancellationTokenSource();
            Task run = null;
            try
            {
                // Only the device's path is listed, so it is the single port the provider scans.
                Environment.SetEnvironmentVariable("VALVALIX_SERIAL_PORTS", device.path);
                var provider = Add<SerialPortProvider>();
                var accepted = new List<string>();
                var delisted = new List<string>();
                provider.onAccept.AddListener(accepted.Add);
                provider.onDelist.AddListener(delisted.Add);
                var prefab = new GameObject();
                prefab.SetActive(false);
                prefab.AddComponent<WirelessTool>().graphics = prefab.AddComponent<GraphicsToggle>();
                var manager = Add<WirelessToolManager>(("serialPortProvider", provider), ("devicePrefab", prefab));

                // The device answers only once the scan is seen waiting for it.
                Assert.True(RunUntil(() => provider.Query(device.path).Item1 == SerialPortStatus.Awaiting));
                // The device loop runs until cancelled, so it gets its own long-running task.
                run = Task.Factory.StartNew(() => device.Run(cancel.Token), TaskCreationOptions.LongRunning);
                // Waits until the manager holds exactly this one device and reports it attached.
                Assert.True(RunUntil(() => manager.devices.Count == 1 && manager.devices[device.path].isAttached));
                // The clone's own tool, taken from the inactive prefab, is the one bound.
                Assert.Single(manager.devices[device.path].GetComponentsInChildren<WirelessTool>());

                // Query returns the status together with nullable details, which carry the device
                // type and its info.
                var (status, details) = provider.Query(device.path);
                Assert.Equal(SerialPortStatus.Accepted, status);
                Assert.Equal(DeviceType.Tool, details.Value.type);
                Assert.Equal(4660, details.Value.info.deviceId);
                Assert.Equal(new[] { device.path }, accepted);
                Assert.Equal(new[] { device.path }, provider.GetPortNames());
                // Get reads the private id field of the manager's device, which must match the
                // device's own id.
                Assert.Equal((ushort) 4660, Get(manager.devices[device.path], "m_DeviceID"));

                // Stopping and disposing the device makes the port unlisted and fires onDelist
                // once, while the manager keeps its entry.
                cancel.Cancel();
                run.Wait(5000);
                device.Dispose();
                Assert.True(RunUntil(() => provider.Query(device.path).Item1 == SerialPortStatus.Unlisted));
                Assert.Equal(new[] { device.path }, delisted);
                Assert.Single(manager.devices);
            }
            finally
            {
                // Cleanup runs whether or not an assert failed; run is still null if the failure
                // came before the device started.
                Environment.SetEnvironmentVariable("VALVALIX_SERIAL_PORTS", null);
                Clear();
                cancel.Cancel();
                run?.Wait(5000);
                device.Dispose();
            }
        }

        [Fact]
        public void WirelessToolShowsCalibratesAndSendsUserData()
        {
            Clear();
            // The last four arguments form a unit quaternion: 0.01 + 0.04 + 0.09 + 0.86 = 1.
            var device = new Device(4661, 1, 0.1f, 0.2f, 0.3f, MathF.Sqrt(0.86f));
            var cancel = new CancellationTokenSource();
            var run = Task.Factory.StartNew(() => device.Run(cancel.Token), TaskCreationOptions.LongRunning);
            try
            {
                var tool = Tool(device.path, 4661);
                // The renderer turns on once the tool shows the device, so waiting on it waits for
                // the first data.
                Assert.True(RunUntil(() => tool.GetComponent<Renderer>().enabled));
                // The expected value has x and y swapped and every sign flipped from the device's
                // values; a quaternion and its negation describe the same rotation.
                Near(new Quaternion(-0.2f, -0.1f, -0.3f, -MathF.Sqrt(0.86f)), tool.transform.localRotation);

                // After calibration and one frame, the current orientation reads as identity.
                tool.CalibrateOrientation();
                Engine.RunFrame();
                Near(Quaternion.identity, tool.transform.localRotation);

                // A new tool for the same path and id also starts at identity, so the calibration
                // outlives the tool that made it.
                UnityEngine.Object.Destroy(tool.gameObject);
                var again = Tool(device.path, 4661);
                Assert.True(RunUntil(() => again.GetComponent<Renderer>().enabled));
                Near(Quaternion.identity, again.transform.localRotation);

                // Standard output is captured while the user data is sent; the bytes 1, 2, 3 are
                // expected as the hex 010203 in the line logged for device 4661.
                Capture(false, text =>
                {
                    again.SetUserData(new byte[] { 1, 2, 3 });
                    return RunUntil(() => text().Contains("TOOL_STATE device 4661 user data [010203]"));
                });
            }
            finally
            {
                Clear();
                cancel.Cancel();
                run.Wait(5000);
                device.Dispose();
            }
        }

        [Fact]
        public void WirelessToolReceivesAgainWhenItsPortComesBack()
        {
            Clear();
            // A fresh path in the temp folder serves as the tool's port. Plug points it at a new
            // device through a symbolic link, so the port can vanish and return under the same
            // name.
            var port = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            var devices = new List<(Device, CancellationTokenSource, Task)>();
            void Plug()
            {
                // Every plugged device uses the same id, 4662, so the tool sees the same device
                // come back.
                var device = new Device(4662, 1, 0f, 0f, 0f, 1f);
                var cancel = new CancellationTokenSource();
                // Each device is kept with its token and task so finally can stop all of them.
                devices.Add((device, cancel, Task.Factory.StartNew(() => device.Run(cancel.Token), TaskCreationOptions.LongRunning)));
                File.CreateSymbolicLink(port, device.path);
            }
            try
            {
                Plug();
                var tool = Tool(port, 4662);
                // Get reads the tool's private receive counter; a positive value shows data
                // arrived.
                Assert.True(RunUntil(() => (int) Get(tool, "m_ReceiveCount") > 0));

                var (first, cancel, run) = devices[0];
                cancel.Cancel();
                run.Wait(5000);
                first.Dispose();
                // Stopping the first device and deleting the link removes the port.
                File.Delete(port);
                // The tool loses the port and fails to open it again while it is not there.
                Capture(true, text => RunUntil(() => text().Contains("No such file or directory")));

                Plug();
                // The count is read after the second plug, so the wait below needs data received
                // after this point.
                var count = (int) Get(tool, "m_ReceiveCount");
                Assert.True(RunUntil(() => (int) Get(tool, "m_ReceiveCount") > count));
            }
            finally
            {
                Clear();
                File.Delete(port);
                // Each device is cancelled, waited on for up to five seconds and disposed, whether
                // or not an assert failed.
                foreach (var (device, cancel, run) in devices)
                {
                    cancel.Cancel();
                    run.Wait(5000);
                    device.Dispose();
                }
            }
        }
    }
}
