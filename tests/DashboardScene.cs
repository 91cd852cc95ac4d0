/*
 * Test helpers that build a scene by hand, write private serialized fields through reflection,
 * pump engine frames until a condition holds, and compare vectors and quaternions to four decimal
 * places. Add creates each object inactive, so values given to Set are in place before activation.
 * Set searches up the class chain for a field. Get reads a non-public instance field looked up
 * from the object's own type. RunUntil calls Engine.RunFrame on the calling thread between checks.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using UnityEngine;
using Xunit;

namespace Valvalix.Tests
{
    /// <summary>
    /// Builds scene objects as a scene load does: serialized fields are set before Awake.
    /// </summary>
    internal static class DashboardScene
    {
        /// <summary>
        /// Empties this thread's scene.
        /// </summary>
        public static void Clear() => Engine.DestroyAll();

        /// <summary>
        /// Adds T to a new object under parent, sets the named fields, then activates the object.
        /// </summary>
        public static T Add<T>(Transform parent, params (string name, object value)[] fields) where T : Component
        {
            var gameObject = new GameObject();
            // Kept inactive so the component is not woken before Set fills its fields; it wakes at
            // SetActive(true).
            gameObject.SetActive(false);
            if (parent != null)
            {
                // Assigning parent keeps world values, so the new child stays at the world origin:
                // under a parent at (2, 0, 0) with unit scale and no rotation, its localPosition
                // becomes (-2, 0, 0).
                gameObject.transform.parent = parent;
            }
            var component = gameObject.AddComponent<T>();
            Set(component, fields);
            gameObject.SetActive(true);
            return component;
        }

        public static T Add<T>(params (string name, object value)[] fields) where T : Component => Add<T>(null, fields);

        /// <summary>
        /// Fields are applied in order, so a name given twice ends with its last value; a value not
        /// assignable to the field's type makes SetValue throw.
        /// </summary>
        public static void Set(object target, params (string name, object value)[] fields)
        {
            foreach (var (name, value) in fields)
            {
                var type = target.GetType();
                // Walks up from the runtime type until one class declares the field, which reaches
                // private fields of base classes; an unknown name runs past the top of the chain
                // and throws NullReferenceException once type is null.
                while (type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly) == null)
                {
                    type = type.BaseType;
                }
                type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).SetValue(target, value);
            }
        }

        public static object Get(object target, string name) =>
            target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);

        /// <summary>
        /// Runs frames until the condition holds; false after the timeout.
        /// </summary>
        public static bool RunUntil(Func<bool> condition, int timeoutMilliseconds = 5000)
        {
            var stopwatch = Stopwatch.StartNew();
            // The condition is checked before each frame, so one already true returns at once
            // without a frame; otherwise each round sleeps 5 ms and then runs one frame.
            while (!condition())
            {
                if (stopwatch.ElapsedMilliseconds > timeoutMilliseconds)
                {
                    return false;
                }
                Thread.Sleep(5);
                Engine.RunFrame();
            }
            return true;
        }

        /// <summary>
        /// Both floats are rounded to four decimals before comparing, so 0.12344 and 0.12341 match
        /// but 0.1234 and 0.1235 do not.
        /// </summary>
        public static void Near(Vector3 expected, Vector3 actual)
        {
            Assert.Equal(expected.x, actual.x, 4);
            Assert.Equal(expected.y, actual.y, 4);
            Assert.Equal(expected.z, actual.z, 4);
        }

        /// <summary>
        /// Components are compared one by one, so q and -q, which are the same rotation, do not
        /// match.
        /// </summary>
        public static void Near(Quaternion expected, Quaternion actual)
        {
            Assert.Equal(expected.x, actual.x, 4);
            Assert.Equal(expected.y, actual.y, 4);
            Assert.Equal(expected.z, actual.z, 4);
            Assert.Equal(expected.w, actual.w, 4);
        }
    }
}
