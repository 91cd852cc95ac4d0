/*
 * Poses and draws a planar linkage for debugging. Each frame it resolves link lengths, joint
 * angles and an end-effector position from expression strings, places a set of joint transforms
 * with them and draws the links as debug lines. The expression context comes from the visualizer
 * and is refreshed each time the visualizer repopulates its context. Until that has happened, or
 * while the context's parse context or parser provider is missing, Update does nothing. Links are
 * drawn in m_LinkColor, and the two lines meeting at the resolved end effector are drawn in
 * m_SolutionColor.
 */
using Valvalix.HardwareAPI;
using Valvalix.HardwareAPI.Unity;
using Valvalix.Models.NodeModel;
using Valvalix.Models.Physical;
using Valvalix.Unity;
using Valvalix.Unity.NodeModel;
using UnityEngine;
using UnityEngine.Events;

namespace Valvalix.DeviceDashboard
{
    [AddComponentMenu("Valvalix/Hardware API/Dev Tools/Pantograph Debugger")]
    public class PantographDebugger : MonoBehaviour
    {
        [SerializeField]
        NodeTreeVisualizer m_Visualizer;

        /// <summary>
        /// Each Bindings string is an expression that is resolved anew against the visualizer's
        /// expression context every frame.
        /// </summary>
        [SerializeField, Header("Bindings")]
        string m_ActiveJointDistance;

        [SerializeField]
        string m_ActiveLink1Length;

        [SerializeField]
        string m_ActiveLink2Length;

        [SerializeField]
        string m_PassiveLink1Length;

        [SerializeField]
        string m_PassiveLink2Length;
        
        [SerializeField]
        string m_ActiveJoint1Angle;

        [SerializeField]
        string m_ActiveJoint2Angle;

        [SerializeField]
        string m_PassiveJoint1Angle;

        [SerializeField]
        string m_PassiveJoint2Angle;

        [SerializeField]
        string m_EndEffectorPosition;

        [SerializeField, Header("Joints")]
        Transform m_ActiveJoint1;

        [SerializeField]
        Transform m_ActiveJoint2;

        [SerializeField]
        Transform m_PassiveJoint1;

        [SerializeField]
        Transform m_PassiveJoint2;

        [SerializeField]
        Transform m_EndEffector1;

        [SerializeField]
        Transform m_EndEffector2;

        [SerializeField]
        Transform m_EndEffector;

        [Header("Debug")][SerializeField]
        Color m_LinkColor = Color.yellow;

        [SerializeField]
        Color m_SolutionColor = Color.cyan;

        private ExpressionResolutionContext m_ExpressionResolutionContext;

        private void Awake()
        {
            // This is kept as a listener rather than read once, so the field follows every new
            // context the visualizer builds.
            m_Visualizer.onRepopulateContext.AddListener(() =>
            {
                m_ExpressionResolutionContext = m_Visualizer.context
                    .expressionResolutionContext;
            });
        }

        private void Update()
        {
            if (m_ExpressionResolutionContext != null &&
                m_ExpressionResolutionContext.valueParseContext != null &&
                m_ExpressionResolutionContext
                    .valueParseContext.parserProvider != null
               )
            {
                // Lengths are read in metres and angles in degrees, then cast to float for Unity's
                // APIs. Each Resolve call gets zero in the same unit as its third argument.
                var activeJointDistance =
                    (float)m_ExpressionResolutionContext.Resolve<Length>(
                        m_ActiveJointDistance,
                        null,
                        Length.Zero(LengthUnit.Meters)
                    ).value.meters;
                var activeLink1Length =
                    (float)m_ExpressionResolutionContext.Resolve<Length>(
                        m_ActiveLink1Length,
                        null,
                        Length.Zero(LengthUnit.Meters)
                    ).value.meters;
                var activeLink2Length =
                    (float)m_ExpressionResolutionContext.Resolve<Length>(
                        m_ActiveLink2Length,
                        null,
                        Length.Zero(LengthUnit.Meters)
                    ).value.meters;
                var passiveLink1Length =
                    (float)m_ExpressionResolutionContext.Resolve<Length>(
                        m_PassiveLink1Length,
                        null,
                        Length.Zero(LengthUnit.Meters)
                    ).value.meters;
                var passiveLink2Length =
                    (float)m_ExpressionResolutionContext.Resolve<Length>(
                        m_PassiveLink2Length,
                        null,
                        Length.Zero(LengthUnit.Meters)
                    ).value.meters;

                var activeJoint1Angle =
                    (float)m_ExpressionResolutionContext.Resolve<Angle>(
                        m_ActiveJoint1Angle,
                        null,
                        Angle.Zero(AngleUnit.Degrees)
                    ).value.degrees;
                var activeJoint2Angle =
                    (float)m_ExpressionResolutionContext.Resolve<Angle>(
                        m_ActiveJoint2Angle,
                        null,
                        Angle.Zero(AngleUnit.Degrees)
                    ).value.degrees;
                var passiveJoint1Angle =
                    (float)m_ExpressionResolutionContext.Resolve<Angle>(
                        m_PassiveJoint1Angle,
                        null,
                        Angle.Zero(AngleUnit.Degrees)
                    ).value.degrees;
                var passiveJoint2Angle =
                    (float)m_ExpressionResolutionContext.Resolve<Angle>(
                        m_PassiveJoint2Angle,
                        null,
                        Angle.Zero(AngleUnit.Degrees)
                    ).value.degrees;

                // Resolved as a two-dimensional length rather than a scalar; its metres are taken
                // in the next step.
                var endEffectorLocalPosition =
                    m_ExpressionResolutionContext.Resolve<Length2>(
                        m_EndEffectorPosition,
                        null,
                        Length2.Zero(LengthUnit.Meters)
                    );

                // Its x and y are mapped to the horizontal x and z axes below.
                var endEffectorPlanarPosition =
                    endEffectorLocalPosition.value.AsVector2(LengthUnit.Meters);

                // Places the second active joint along the local x axis of its parent, at the
                // distance between the two active joints.
                m_ActiveJoint2.localPosition = new Vector3(
                    activeJointDistance,
                    0.0f,
                    0.0f
                );

                // Angles are negated because Unity turns clockwise about +y when seen from above.
                // For example, Quaternion.Euler(0, -90, 0) turns the local +x axis onto +z, the
                // axis that the end effector's planar y is mapped to below.
                m_ActiveJoint1.localRotation =
                    Quaternion.Euler(0.0f, -activeJoint1Angle, 0.0f);
                m_ActiveJoint2.localRotation =
                    Quaternion.Euler(0.0f, -activeJoint2Angle, 0.0f);

                // Each passive joint sits one active link length along the local x axis of its
                // parent transform.
                m_PassiveJoint1.localPosition = new Vector3(
                    activeLink1Length,
                    0.0f,
                    0.0f
                );
                m_PassiveJoint2.localPosition = new Vector3(
                    activeLink2Length,
                    0.0f,
                    0.0f
                );

                m_PassiveJoint1.localRotation =
                    Quaternion.Euler(0.0f, -passiveJoint1Angle, 0.0f);
                m_PassiveJoint2.localRotation =
                    Quaternion.Euler(0.0f, -passiveJoint2Angle, 0.0f);

                // The two end-effector markers sit at the far ends of the passive links, each
                // worked out from its own side. m_EndEffector comes straight from the resolved
                // position, so the two arms' ends and the resolved point can be compared in the
                // scene.
                m_EndEffector1.localPosition = new Vector3(
                    passiveLink1Length,
                    0.0f,
                    0.0f
                );
                m_EndEffector2.localPosition = new Vector3(
                    passiveLink2Length,
                    0.0f,
                    0.0f
                );

                // Planar x goes to local x and planar y goes to local z, which keeps the point in
                // the horizontal plane at height zero.
                m_EndEffector.localPosition =
                    new Vector3(endEffectorPlanarPosition.x, 0.0f, endEffectorPlanarPosition.y);

                // Debug.DrawLine lasts one frame by default, so the lines are redrawn on every
                // Update. They show in the Scene view, and in the Game view only when gizmos are
                // enabled.
                Debug.DrawLine(
                    m_ActiveJoint1.position,
                    m_ActiveJoint2.position,
                    m_LinkColor
                );
                Debug.DrawLine(
                    m_ActiveJoint1.position,
                    m_PassiveJoint1.position,
                    m_LinkColor
                );
                Debug.DrawLine(
                    m_ActiveJoint2.position,
                    m_PassiveJoint2.position,
                    m_LinkColor
                );
                Debug.DrawLine(
                    m_PassiveJoint1.position,
                    m_EndEffector1.position,
                    m_LinkColor
                );
                Debug.DrawLine(
                    m_PassiveJoint2.position,
                    m_EndEffector2.position,
                    m_LinkColor
                );
                // This pair joins each passive joint to the resolved end effector, not to its own
                // marker.
                Debug.DrawLine(
                    m_PassiveJoint1.position,
                    m_EndEffector.position,
                    m_SolutionColor
                );
                Debug.DrawLine(
                    m_PassiveJoint2.position,
                    m_EndEffector.position,
                    m_SolutionColor
                );
            }
        }
    }
}
