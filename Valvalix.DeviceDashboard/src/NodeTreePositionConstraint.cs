/*
 * Keeps this transform at the world position of the FrameNode whose symbol equals m_Symbol. The
 * position is copied whenever that frame's graphics update, and again in every LateUpdate. The
 * binding is rebuilt each time the visualizer repopulates its context, and nothing is ever bound
 * when the symbol is blank.
 */
using Valvalix.Models.NodeModel;
using Valvalix.Unity;
using Valvalix.Unity.NodeModel;
using UnityEngine;
using UnityEngine.Events;

namespace Valvalix.DeviceDashboard
{
    public class NodeTreePositionConstraint : MonoBehaviour
    {
        [SerializeField]
        NodeTreeVisualizer m_Visualizer;

        [SerializeField]
        string m_Symbol;

        [SerializeField, ReadOnly]
        FrameComponent m_Binding;

        UnityAction m_OnRepopulateContext;

        void Awake()
        {
            if (!string.IsNullOrWhiteSpace(m_Symbol))
            {
                // The lambda is kept in a field so OnDestroy can remove the very same delegate.
                m_Visualizer.onRepopulateContext.AddListener(
                    m_OnRepopulateContext = () =>
                    {
                        // Unsubscribes from the previous frame first, so a repopulation never
                        // leaves UpdatePosition attached to a stale component.
                        if (m_Binding != null)
                        {
                            m_Binding.onUpdateGraphics.RemoveListener(UpdatePosition);
                            m_Binding = null;
                        }

                        // If the tree is missing or no node matches, m_Binding stays null and
                        // LateUpdate does nothing.
                        if (m_Visualizer.tree != null && m_Visualizer.tree.
                                TryGetNode<FrameNode>(n => n.symbol == m_Symbol, out var node))
                        {
                            if (m_Visualizer.context.TryGetComponent<FrameNode, FrameComponent>(
                                    node, out var frame
                                ))
                            {
                                m_Binding = frame;
                                m_Binding.onUpdateGraphics.AddListener(UpdatePosition);
                            }
                        }
                    }
                );
            }
        }

        /// <summary>
        /// Drops both listeners, so neither the visualizer nor the frame calls back into a destroyed
        /// constraint.
        /// </summary>
        void OnDestroy()
        {
            m_Visualizer.onRepopulateContext.RemoveListener(m_OnRepopulateContext);
            if (m_Binding != null)
            {
                m_Binding.onUpdateGraphics.RemoveListener(UpdatePosition);
            }
        }

        void UpdatePosition()
        {
            transform.position = m_Binding.transform.position;
        }

        void LateUpdate()
        {
            // LateUpdate runs after every Update call, so a move made to the frame during Update
            // is picked up in the same frame.
            if (m_Binding != null)
            {
                UpdatePosition();
            }
        }
    }
}
