/*
 * Shows or hides an object's graphics by enabling or disabling each Renderer on it and its active
 * children, starting from visibleOnStart.
 */
using UnityEngine;

namespace Valvalix.DeviceDashboard
{
    public class GraphicsToggle : MonoBehaviour
    {
        public bool visibleOnStart;

        private void Start()
        {
            SetVisible(visibleOnStart);
        }

        public void SetVisible(bool visible)
        {
            // Queried on each call, so renderers added later are included; inactive children are
            // skipped by default.
            var renderers = GetComponentsInChildren<Renderer>();
            for (var i = 0; i < renderers.Length; i++)
            {
                renderers[i].enabled = visible;
            }
        }

        public void Show()
        {
            SetVisible(true);
        }

        public void Hide()
        {
            SetVisible(false);
        }
    }
}
