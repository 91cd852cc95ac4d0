/*
 * Wraps Application.Quit in a component method that events or other scripts can call.
 */
using UnityEngine;

namespace Valvalix.DeviceDashboard
{
    public class ApplicationQuit : MonoBehaviour
    {
        public void Quit()
        {
            Application.Quit();
        }
    }
}
