// Stand-in for the Unity engine: plain code that lets the project's scripts run; not Unity.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
        public Sprite sprite;
    }

    public class Dropdown : MonoBehaviour
    {
        [Serializable]
        public class OptionData
        {
            public string text;
        }

        [SerializeField]
        private List<OptionData> m_Options = new List<OptionData>();

        [SerializeField]
        private int m_Value;

        [SerializeField]
        private UnityEvent<int> m_OnValueChanged = new UnityEvent<int>();

        public List<OptionData> options => m_Options;

        public UnityEvent<int> onValueChanged => m_OnValueChanged;

        /// <summary>
        /// Setting it is a user's pick: a new index among the options raises onValueChanged.
        /// </summary>
        public int value
        {
            get => m_Value;
            set => Set(value, true);
        }

        /// <summary>
        /// Unity's Dropdown also refreshes its shown caption here and in AddOptions; this stub
        /// keeps no caption.
        /// </summary>
        public void ClearOptions()
        {
            m_Options.Clear();
            m_Value = 0;
        }

        public void AddOptions(List<string> options)
        {
            foreach (var option in options)
            {
                m_Options.Add(new OptionData { text = option });
            }
        }

        public void SetValueWithoutNotify(int input) => Set(input, false);

        private void Set(int input, bool sendCallback)
        {
            if (input == m_Value || m_Options.Count == 0)
            {
                return;
            }

            m_Value = Math.Clamp(input, 0, m_Options.Count - 1);
            if (sendCallback)
            {
                m_OnValueChanged.Invoke(m_Value);
            }
        }
    }
}
