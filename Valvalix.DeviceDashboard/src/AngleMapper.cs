/*
 * Drives the local rotation of several transforms from single angle values. Each AngleMapping
 * turns one value into a rotation about one local axis, and applies it as soon as the value is
 * set. DeviceAnimator3DOF writes into the mappings array every frame.
 */
using UnityEngine;

namespace Valvalix.DeviceDashboard
{
    [AddComponentMenu("Valvalix/Angle Mapper")]
    public class AngleMapper : MonoBehaviour
    {
        public enum Axis
        {
            X,
            Y,
            Z
        }

        [System.Serializable]
        public struct AngleMapping
        {
            public Transform transform;
            public bool invert;
            public Axis axis;
            public float neutral;

            [SerializeField]
            private float m_Value;
            
            public float value
            {
                get => m_Value;
                set
                {
                    m_Value = value;
                    Apply();
                }
            }

            /// <summary>
            /// Replaces the whole local rotation, so the other two axes become zero. For example,
            /// axis Y with invert on and value 45 gives Euler(0, -45, 0). An axis value outside 0
            /// to 2 leaves the transform untouched.
            /// </summary>
            public void Apply()
            {
                var i = (int) axis;
                var angles = Vector3.zero;
                if (i >= 0 && i <= 2)
                {
                    angles[i] = invert
                        ? -m_Value
                        : +m_Value;
                    
                    if (transform != null)
                    {
                        transform.localRotation = Quaternion.Euler(angles);
                    }
                }
            }

            public void ResetToNeutral()
            {
                value = neutral;
            }
        }
        
        public AngleMapping[] mappings = new AngleMapping[0];
    }
}
