// Stand-in for the grid renderer (Valvalix.Unity.UnitGrid): keeps its size, draws nothing.
using UnityEngine;

namespace Valvalix.Unity
{
    public class UnitGrid : MonoBehaviour
    {
        public float size { get; set; } = 0.1f;
    }
}
