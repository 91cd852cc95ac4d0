using UnityEngine;

namespace Valvalix.Unity
{
    /// <summary>
    /// Inspector hint: the field is shown but not editable.
    /// </summary>
    public class ReadOnlyAttribute : PropertyAttribute
    {
    }
}
