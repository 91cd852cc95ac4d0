using UnityEngine;

namespace Valvalix.Unity.UI
{
    /// <summary>
    /// Inspector hint: the field is drawn one level indented.
    /// </summary>
    public class IndentAttribute : PropertyAttribute
    {
    }
}
