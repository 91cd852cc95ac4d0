// Stand-in for the Unity engine: plain code that lets the project's scripts run; not Unity.
namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None,
        Escape,
        F11,
        H
    }

    /// <summary>
    /// Reads the keys that the host pressed with Engine.PressKey.
    /// </summary>
    public class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();

        public KeyControl this[Key key] => new KeyControl(key);
    }

    public class KeyControl
    {
        private readonly Key m_Key;

        internal KeyControl(Key key)
        {
            m_Key = key;
        }

        public bool wasPressedThisFrame => Engine.IsPressed(m_Key);
    }
}
