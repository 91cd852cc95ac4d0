/*
 * Extension methods convert Unity vectors to and from three-float tuples, and four-float tuples to
 * quaternions, keeping component order.
 */
using UnityEngine;

namespace Valvalix.Unity
{
    public static class TypeExtensions
    {
        public static Vector3 AsVector3(this (float, float, float) tuple)
        {
            return new Vector3(tuple.Item1, tuple.Item2, tuple.Item3);
        }

        public static (float, float, float) AsTuple(this Vector3 vector3)
        {
            return (vector3.x, vector3.y, vector3.z);
        }

        /// <summary>
        /// Item1 to Item4 become x, y, z and w without normalization, so the tuple should already
        /// hold a unit quaternion.
        /// </summary>
        public static Quaternion AsQuaternion(this (float, float, float, float) tuple) =>
                                     new Quaternion(tuple.Item1, tuple.Item2, tuple.Item3, tuple.Item4);
    }
}
