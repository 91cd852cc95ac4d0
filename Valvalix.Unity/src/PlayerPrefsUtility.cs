using System.Linq;

namespace Valvalix.Unity
{
    /// <summary>
    /// Builds PlayerPrefs keys as scope parts and a name joined by ":". A ":" or "\" inside a part
    /// is escaped with "\", so distinct parts always give distinct keys.
    /// </summary>
    public static class PlayerPrefsUtility
    {
        private const string SEPARATOR = ":";

        public static string Scope(params string[] parts)
        {
            return string.Join(SEPARATOR, parts.Select(Escape));
        }

        public static string Key(string scope, string name)
        {
            return scope + SEPARATOR + Escape(name);
        }

        private static string Escape(string part)
        {
            return part.Replace("\\", "\\\\").Replace(SEPARATOR, "\\" + SEPARATOR);
        }
    }
}
