/*
 * Fades the grid and the visualizer in and out by scaling them. A fade value from 0 to 1 rises
 * over inDuration seconds while show is set and falls over outDuration seconds otherwise. It
 * multiplies the grid size and the visualizer scale captured in Start.
 */
using Valvalix.Unity;
using UnityEngine;

namespace Valvalix.DeviceDashboard
{
    public class VisualizerFade : MonoBehaviour
    {
        public Unity.NodeModel.NodeTreeVisualizer visualizer;

        public UnitGrid grid;

        public bool show;

        [Range(0f, 1f)]
        public float initialState;
        public float inDuration = 0.25f;
        public float outDuration = 0.1f;

        private float m_Fade;
        private float m_GridSize;
        private Vector3 m_VisualizerLocalScale;

        public void Show()
        {
            show = true;
        }

        public void Hide()
        {
            show = false;
        }

        private void Start()
        {
            // When a reference is missing, these fallbacks are used instead: a grid size of 0.1
            // and a unit scale.
            m_GridSize = grid?.size ?? 0.1f;
            m_VisualizerLocalScale = visualizer?.transform.localScale ?? Vector3.one;

            m_Fade = Mathf.Clamp01(initialState);
        }

        private void Update()
        {
            // Example: with inDuration 0.25 at 60 frames per second, each frame adds about 0.067,
            // so a fade from 0 reaches 1 in 15 frames.
            var delta = (show ? 1f : -1f) * Time.deltaTime / (show ? inDuration : outDuration);
            m_Fade = Mathf.Clamp01(m_Fade + delta);

            if (grid != null)
            {
                grid.size = m_Fade * m_GridSize;
            }

            if (visualizer != null)
            {
                visualizer.transform.localScale = m_Fade * m_VisualizerLocalScale;
            }
        }
    }
}
