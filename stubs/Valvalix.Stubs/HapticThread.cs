// Stand-in for the haptic device and its thread (Valvalix.HardwareAPI.Unity.HapticThread): joint
// angles, end-effector position and orientation are what the host sets; no device, no thread.
using System;
using UnityEngine;

namespace Valvalix.HardwareAPI.Unity
{
    public class HapticThread : MonoBehaviour
    {
        public enum SimulationStatus
        {
            Stopped,
            Running
        }

        public delegate Vector3 ForceCallback(in Vector3 position);

        /// <summary>
        /// Joint angles in degrees.
        /// </summary>
        public readonly float[] jointAngles = new float[3];

        public Vector3 position;

        public Quaternion orientation = Quaternion.identity;

        public SimulationStatus simulationStatus { get; private set; }

        public ValueTuple<float> this[int joint] => new ValueTuple<float>(jointAngles[joint]);

        public void Run(ForceCallback forceCallback)
        {
            simulationStatus = SimulationStatus.Running;
        }

        /// <summary>
        /// The device would be asked for a fresh orientation here; the host sets it instead.
        /// </summary>
        public void QueryOrientation()
        {
        }
    }
}
