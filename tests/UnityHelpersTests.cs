using System;
using System.IO;
using System.Threading;
using UnityEngine;
using Valvalix.Unity;
using Xunit;

namespace Valvalix.Tests
{
    [CollectionDefinition("UnityHelpers console", DisableParallelization = true)]
    public class UnityHelpersConsole
    {
    }

    [Collection("UnityHelpers console")]
    public class UnityHelpersTests
    {
        private class Looper : AsyncBehaviour
        {
            public readonly ManualResetEventSlim ended = new ManualResetEventSlim();

            // Like WirelessTool's loop, the cancellation arrives wrapped.
            public void Loop(bool fail) => Run(token =>
            {
                try
                {
                    while (true)
                    {
                        Wait(5, token);
                        if (fail)
                        {
                            throw new InvalidOperationException("looper failed");
                        }
                    }
                }
                catch (OperationCanceledException e)
                {
                    throw new Exception("looper cancelled", e);
                }
                finally
                {
                    ended.Set();
                }
            });
        }

        [Fact]
        public void TypeExtensionsMapComponentsInOrder()
        {
            var vector = (1f, 2f, 3f).AsVector3();
            Assert.Equal((1f, 2f, 3f), (vector.x, vector.y, vector.z));
            Assert.Equal((1f, 2f, 3f), vector.AsTuple());

            var quaternion = (0.1f, 0.2f, 0.3f, 0.4f).AsQuaternion();
            Assert.Equal((0.1f, 0.2f, 0.3f, 0.4f), (quaternion.x, quaternion.y, quaternion.z, quaternion.w));
        }

        [Fact]
        public void PlayerPrefsKeysFollowTheirParts()
        {
            string ToolKey(string port) => PlayerPrefsUtility.Key(PlayerPrefsUtility.Scope("Valvalix", "WirelessTool", port, "7"), "calibration");

            Assert.Equal(ToolKey("COM3"), ToolKey("COM3"));
            Assert.NotEqual(ToolKey("COM3"), ToolKey("COM4"));
            Assert.NotEqual(PlayerPrefsUtility.Key(PlayerPrefsUtility.Scope("a:b"), "c"), PlayerPrefsUtility.Key(PlayerPrefsUtility.Scope("a"), "b:c"));
        }

        [Fact]
        public void AsyncLoopEndsOnDestroyAndFailureIsLogged()
        {
            var error = Console.Error;
            var log = new StringWriter();
            Console.SetError(TextWriter.Synchronized(log));
            try
            {
                var stopped = new GameObject().AddComponent<Looper>();
                stopped.Loop(false);
                Assert.False(stopped.ended.Wait(50));
                UnityEngine.Object.Destroy(stopped.gameObject);
                Assert.True(stopped.ended.Wait(5000));

                var failing = new GameObject().AddComponent<Looper>();
                failing.Loop(true);
                Assert.True(failing.ended.Wait(5000));
                UnityEngine.Object.Destroy(failing.gameObject);
                SpinWait.SpinUntil(() => log.ToString().Contains("looper failed"), 5000);

                Assert.Contains("looper failed", log.ToString());
                Assert.DoesNotContain("looper cancelled", log.ToString());
            }
            finally
            {
                Console.SetError(error);
            }
        }
    }
}
