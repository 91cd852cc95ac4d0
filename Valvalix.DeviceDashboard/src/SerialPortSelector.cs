/*
 * Fills a dropdown with the serial port names from SerialPort.GetPortNames and raises onSelectPort
 * with the port chosen for use. It keeps two names. The preferred port is the user's last pick in
 * the dropdown; it is loaded from PlayerPrefs in OnEnable and saved in OnDisable. The selected
 * port is the one in use; it falls back to the first available port while the preferred one is
 * missing. Update polls the port list each frame and, when the list changes, rebuilds the options
 * and restores the preferred port as soon as it reappears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Valvalix.IO.Ports;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Valvalix.DeviceDashboard
{
    public class SerialPortSelector : MonoBehaviour
    {
        public const string PORT_NAME_PLAYER_PREFS_ROOT_KEY = "VALVALIX:PORT_NAME";

        [SerializeField]
        private Dropdown m_PortNameDropdown;

        public string fallback;

        [Space, SerializeField]
        private UnityEvent<string> m_OnSelectPort = new UnityEvent<string>();

        [Space, SerializeField]
        private UnityEvent<string> m_OnPortFresh = new UnityEvent<string>();

        [Space, SerializeField]
        private UnityEvent<string> m_OnPortStale = new UnityEvent<string>();

        /// <summary>
        /// Random per-instance suffix so that several selectors keep separate preferences. It is
        /// made in the editor and serialized with the scene, so it is the same on every launch.
        /// </summary>
        [HideInInspector, SerializeField]
        private string m_PlayerPrefsInstanceKey = "";

        private string m_SelectedPortName;
        private string m_PreferredPortName;

        private List<string> m_AvailablePortNames;

        [HideInInspector, SerializeField]
        private bool m_Initialized;
        
        public UnityEvent<string> onSelectPort => m_OnSelectPort;

        public UnityEvent<string> onPortFresh => m_OnPortFresh;

        public UnityEvent<string> onPortStale => m_OnPortStale;

        /// <summary>
        /// Example: "VALVALIX:PORT_NAME:" followed by the instance GUID.
        /// </summary>
        private string GetCombinedPlayerPrefsKey()
        {
            return $"{PORT_NAME_PLAYER_PREFS_ROOT_KEY}:{m_PlayerPrefsInstanceKey}";
        }

        private void Initialize()
        {
            m_PlayerPrefsInstanceKey = Guid.NewGuid().ToString();
        }

        private void TryInitialize()
        {
            if (!m_Initialized)
            {
                Initialize();
                m_Initialized = true;
            }
        }

        public void SavePortPreference()
        {
            PlayerPrefs.SetString(GetCombinedPlayerPrefsKey(), m_PreferredPortName);
        }

        public void LoadPortPreference()
        {
            m_PreferredPortName = PlayerPrefs.GetString(GetCombinedPlayerPrefsKey(), string.Empty);
        }

        /// <summary>
        /// The editor calls this when it loads or changes the component, so the key is saved with
        /// the scene; a key made at run time is not saved and would be new on each launch.
        /// </summary>
        private void OnValidate()
        {
            TryInitialize();
        }

        protected void OnEnable()
        {
            TryInitialize();
            // Loading after TryInitialize makes the lookup use the instance key, even on a
            // component that has not been validated yet.
            LoadPortPreference();
        }

        private void Awake()
        {
            // A pick in the dropdown becomes the preferred port as well as the selection. The
            // dropdown is not set again because it already shows the pick.
            m_PortNameDropdown.onValueChanged.AddListener
            (
                selectedValueIndex =>
                {
                    var portName = m_PortNameDropdown.options[selectedValueIndex].text;
                    m_PreferredPortName = portName;
                    SelectPortName(portName, false);
                }
            );
        }

        private void Start()
        {
            // Starts empty, so the first Update sees a change whenever any port exists and fills
            // the dropdown. With no ports, the counts are both zero and the dropdown is left
            // untouched.
            m_AvailablePortNames = new List<string>();
        }

        /// <summary>
        /// Returns false and changes nothing when the name is not in the last polled list, so only
        /// listed ports can be selected this way.
        /// </summary>
        public bool SelectPortName(string portName, bool setDropdown = true)
        {
            if (m_AvailablePortNames.Contains(portName))
            {
                SelectPortNameUnchecked(portName, setDropdown);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Skips the availability check. Update uses it for names it has just confirmed, or for
        /// null when the list has become empty, in which case onSelectPort receives null.
        /// </summary>
        private void SelectPortNameUnchecked(string portName, bool setDropdown = true)
        {
            m_SelectedPortName = portName;

            if (setDropdown)
            {
                SetDropdownValueWithoutNotify();
            }

            OnSelectPortName();
        }

        /// <summary>
        /// Listener exceptions are logged instead of thrown, so a failing listener does not break
        /// the dropdown callback or Update.
        /// </summary>
        protected void OnSelectPortName()
        {
            try
            {
                onSelectPort?.Invoke(m_SelectedPortName);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        /// <summary>
        /// Reports a change, and replaces the stored list, only when the count differs or a new
        /// name is missing from it; the same set of names in another order counts as no change.
        /// Example: COM3, COM4 followed by COM4, COM5 has equal counts, but COM5 is missing, so the
        /// list is replaced.
        /// </summary>
        private bool MonitorAvailablePortNames()
        {
            var availablePortNames = SerialPort.GetPortNames();

            if (availablePortNames.Length != m_AvailablePortNames.Count)
            {
                m_AvailablePortNames.Clear();
                m_AvailablePortNames.AddRange(availablePortNames);
                return true;
            }

            for (var i = 0; i < availablePortNames.Length; i++)
            {
                if (!m_AvailablePortNames.Contains(availablePortNames[i]))
                {
                    m_AvailablePortNames.Clear();
                    m_AvailablePortNames.AddRange(availablePortNames);
                    return true;
                }
            }

            return false;
        }

        private void Update()
        {
            if (MonitorAvailablePortNames())
            {
                m_PortNameDropdown.ClearOptions();
                m_PortNameDropdown.AddOptions(m_AvailablePortNames);

                // A returning preferred port wins over the current selection. Otherwise the
                // selection is kept while it is still available; if not, the first port, or null
                // if there is none, is selected and announced.
                if (m_SelectedPortName != m_PreferredPortName && m_AvailablePortNames.Contains(m_PreferredPortName))
                {
                    SelectPortNameUnchecked(m_PreferredPortName);
                }
                else if (!m_AvailablePortNames.Contains(m_SelectedPortName))
                {
                    SelectPortNameUnchecked(m_AvailablePortNames.FirstOrDefault());
                }

                if (m_AvailablePortNames.Count > 0)
                {
                    // Needed when the selection did not change, because the rebuilt options may
                    // place it at a different index.
                    SetDropdownValueWithoutNotify();
                }
            }
        }

        private void SetDropdownValueWithoutNotify()
        {
            // A selection missing from the list, such as null, shows the first option, since
            // IndexOf returns -1.
            m_PortNameDropdown.SetValueWithoutNotify(Mathf.Max(m_AvailablePortNames.IndexOf(m_SelectedPortName), 0));
        }

        protected void OnDisable()
        {
            SavePortPreference();
        }
    }
}
