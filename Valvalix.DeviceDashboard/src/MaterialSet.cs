/*
 * Asset listing key-to-material pairs; each MaterialTag whose key matches a pair's key takes that
 * pair's material.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Valvalix.DeviceDashboard
{
    [CreateAssetMenu(menuName = "Valvalix/Material Set", fileName = "new MaterialSet.asset")]
    public class MaterialSet : ScriptableObject
    {
        public List<MaterialMapping> pairs = new List<MaterialMapping>();
    }
}
