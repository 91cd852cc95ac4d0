/*
 * Empty asset that serves only as an identity: tags and pairs match when they reference the same
 * key asset.
 */
using UnityEngine;

namespace Valvalix.DeviceDashboard
{
    [CreateAssetMenu(menuName = "Valvalix/Material Set Key", fileName = "new MaterialSetKey.asset")]
    public class MaterialSetKey : ScriptableObject { }
}
