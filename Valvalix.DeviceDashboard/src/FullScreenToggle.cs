/*
 * Switches the main window between fullscreen and windowed mode, either from a keyboard shortcut
 * or from a call to Toggle, and shows a matching maximize or minimize sprite. Update polls the
 * keyboard each frame. Toggle changes the screen mode and then raises onMaximize or onMinimize,
 * followed by onToggle with the new state.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Valvalix.DeviceDashboard
{
    public class FullScreenToggle : MonoBehaviour
    {
        public Vector2Int windowedOffset = new Vector2Int(100, 100);
        public Key toggleKey = Key.F11;
        public Key exitKey = Key.Escape;

        public Image image;
        public Sprite minimizeSprite;
        public Sprite maximizeSprite;

        [SerializeField]
        private UnityEvent m_OnMaximize = new UnityEvent();

        [SerializeField]
        private UnityEvent m_OnMinimize = new UnityEvent();

        [SerializeField]
        private UnityEvent<bool> m_OnToggle = new UnityEvent<bool>();

        public UnityEvent onMaximize => m_OnMaximize;

        public UnityEvent onMinimize => m_OnMinimize;

        public UnityEvent<bool> onToggle => m_OnToggle;

        private void Update()
        {
            var keyboard = Keyboard.current;

            // Setting a key to Key.None turns that shortcut off.
            if
            (
                toggleKey != Key.None
                &&
                keyboard[toggleKey].wasPressedThisFrame
            )
            {
                Toggle();
            }

            // The exit key only leaves fullscreen; in windowed mode it is ignored.
            if
            (
                exitKey != Key.None
                &&
                Screen.fullScreen
                &&
                keyboard[exitKey].wasPressedThisFrame
            )
            {
                Toggle();
            }

            // Read from Screen.fullScreen every frame, so the icon also follows mode changes made
            // by anything else.
            image.sprite = Screen.fullScreen
                ? minimizeSprite
                : maximizeSprite;
        }

        public DisplayInfo GetCurrentDisplay(out List<DisplayInfo> displayLayout)
        {
            displayLayout = new List<DisplayInfo>();
            Screen.GetDisplayLayout(displayLayout);
            return Screen.mainWindowDisplayInfo;
        }

        public int GetCurrentDisplayNumber(out List<DisplayInfo> displayLayout)
        {
            displayLayout = new List<DisplayInfo>();
            Screen.GetDisplayLayout(displayLayout);
            // List.IndexOf gives -1 if the main window's display is not found in the layout.
            return displayLayout.IndexOf(Screen.mainWindowDisplayInfo);
        }

        public void Toggle()
        {
            var currentDisplay = Screen.mainWindowDisplayInfo;
            
            if (Screen.fullScreen)
            {
                Screen.fullScreen = false;
                m_OnMinimize.Invoke();
                m_OnToggle.Invoke(false);
            }
            else
            {
                // Going fullscreen uses the resolution of the display the window is on, so the
                // window fills that display instead of keeping its windowed size.
                Screen.SetResolution(currentDisplay.width, currentDisplay.height, true);
                m_OnMaximize.Invoke();
                m_OnToggle.Invoke(true);
            }
        }
    }
}
