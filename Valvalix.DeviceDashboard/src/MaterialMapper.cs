/*
 * Applies a MaterialSet to each MaterialTag on this object and its active children. A null set is
 * logged and ignored. An exception from one tag is logged without stopping the remaining tags.
 */
using System;
using UnityEngine;

namespace Valvalix.DeviceDashboard
{
    [AddComponentMenu("Valvalix/Material Mapper")]
    public class MaterialMapper : MonoBehaviour
    {
        public void Apply(MaterialSet set)
        {
            if (set == null)
            {
                Debug.LogError("Cannot apply a null set."); 
                return;
            }
            
            var tags = GetComponentsInChildren<MaterialTag>();

            foreach (var tag in tags)
            {
                try
                {
                    tag.Apply(set);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }
}
