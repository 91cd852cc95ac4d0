using System;
using Valvalix.Unity;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Serialization;

namespace Valvalix.DeviceDashboard
{
    /// <summary>
    /// Overlay toggled by a shortcut key that fades in and out at m_FadeSpeed per second. With the
    /// default 2, a full fade takes half a second.
    /// </summary>
    [AddComponentMenu("Valvalix/Haptic Overlay")]
    public class HapticOverlay : MonoBehaviour
    {
        public static HapticOverlay instance { get; set; }

        [SerializeField]
        CanvasGroup m_CanvasGroup;

        [SerializeField]
        KeyCode m_Shortcut = KeyCode.H;

        [SerializeField]
        float m_FadeSpeed = 2f;

        [SerializeField]
        GameObject m_SceneGraphics;

        [SerializeField]
        bool m_Visible;

        float m_Alpha;

        [SerializeField]
        bool m_Persist;

        /// <summary>
        /// The first overlay becomes the shared instance; any later copy, such as one from a
        /// reloaded scene, destroys itself.
        /// </summary>
        void Awake()
        {
            if (instance == null)
            {
                instance = this;
                if (m_Persist) DontDestroyOnLoad(gameObject);
            }
            else Destroy(gameObject);

            m_Alpha = m_Visible ? 1f : 0f;
        }

        void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        public void Show() => m_Visible = true;
        public void Hide() => m_Visible = false;

        void Update()
        {
            try
            {
                // The legacy Input API throws when only the new Input System is enabled. The
                // fallback then checks the same key through the new Input System.
                if (Input.GetKeyDown(m_Shortcut))
                {
                    m_Visible = !m_Visible;
                }
            }
            catch (Exception)
            {
                if (Enum.TryParse(m_Shortcut.ToString(), out Key key) && Keyboard.current[key].wasPressedThisFrame)
                {
                    m_Visible = !m_Visible;
                }
            }

            if (m_Visible)
            {
                m_Alpha = Mathf.Clamp01(m_Alpha + Time.deltaTime * m_FadeSpeed);
                m_CanvasGroup.blocksRaycasts = true;
                m_CanvasGroup.interactable = true;
            }
            else
            {
                // Raycasts stop at once when hiding, but interactable stays on until the fade
                // reaches zero.
                m_Alpha = Mathf.Clamp01(m_Alpha - Time.deltaTime * m_FadeSpeed);
                m_CanvasGroup.blocksRaycasts = false;
                if (m_Alpha == 0f) m_CanvasGroup.interactable = false;
            }

            m_CanvasGroup.alpha = m_Alpha;
        }
    }
}
