/*
 * Each frame, after every Update has run, copies three joint angles from the haptic data provider
 * into the first three angle mappings. It then poses the two passive joints from the pantograph
 * solution found under the visualizer. The mapper must hold at least three mappings, and both
 * passive indices must point inside its array.
 */
using Valvalix.Models.Physical;
using Valvalix.Models.Pantograph;
using Valvalix.Unity.NodeModel;
using UnityEngine;

namespace Valvalix.DeviceDashboard
{
    [AddComponentMenu("Valvalix/3DOF Device Animator")]
    public class DeviceAnimator3DOF : MonoBehaviour
    {
        public HapticThreadDataProvider dataProvider;
        public NodeTreeVisualizer visualizer;
        public AngleMapper mapper;

        public float passiveJoint1Angle;
        public float passiveJoint2Angle;

        public int passiveJoint1Index;
        public int passiveJoint2Index;

        public float passiveJoint1Offset;
        public float passiveJoint2Offset;

        private void LateUpdate()
        {
            // All three reads must succeed before any mapping is written, so the three active
            // joints are updated together or not at all.
            if
            (
                dataProvider.TryGetValue<Angle, float>
                (
                    0, out var joint1Angle
                )
                &&
                dataProvider.TryGetValue<Angle, float>
                (
                    1, out var joint2Angle
                )
                &&
                dataProvider.TryGetValue<Angle, float>
                (
                    2, out var joint3Angle
                )
            )
            {
                mapper.mappings[0].value = joint1Angle;
                mapper.mappings[1].value = joint2Angle;
                mapper.mappings[2].value = joint3Angle;
            }
            
            if (visualizer.GetComponentInChildren<PantographComponent>() is { } pantograph)
            {
                var solution = pantograph.solution;
                if (solution.exists)
                {
                    // The public fields keep the solution angles without the offset; only the
                    // mapped value gets the offset. So a solution angle of 30 with an offset of
                    // -90 sets the mapping to -60.
                    passiveJoint1Angle = (float) solution.passiveJoint1Angle;
                    passiveJoint2Angle = (float) solution.passiveJoint2Angle;

                    mapper.mappings[passiveJoint1Index].value = passiveJoint1Angle + passiveJoint1Offset;
                    mapper.mappings[passiveJoint2Index].value = passiveJoint2Angle + passiveJoint2Offset;
                }
            }
        }
    }
}
