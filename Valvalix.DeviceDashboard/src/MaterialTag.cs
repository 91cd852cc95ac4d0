/*
 * Marks a renderer to receive a material from a MaterialSet. Apply walks every pair in the set,
 * and for each pair whose key is this tag's key, assigns its material to the whole renderer or to
 * one submesh slot. If several pairs match, the last one in the list wins.
 */
using System;
using UnityEngine;

namespace Valvalix.DeviceDashboard
{
    [AddComponentMenu("Valvalix/Material Tag")]
    [RequireComponent(typeof(Renderer))]
    public class MaterialTag : MonoBehaviour
    {
        public MaterialSetKey key;
        public bool submesh;
        public int submeshIndex;

        public void Apply(MaterialSet set)
        {
            foreach (var mapping in set.pairs)
            {
                if (mapping.key == key)
                {
                    try
                    {
                        var renderer = GetComponent<Renderer>();
                        if (submesh)
                        {
                            // The array is a copy, so it must be assigned back for the change to
                            // reach the renderer. An out-of-range submeshIndex throws and is
                            // logged below.
                            var materials = renderer.sharedMaterials;
                            materials[submeshIndex] = mapping.material;
                            renderer.sharedMaterials = materials;
                        }
                        else
                        {
                            renderer.sharedMaterial = mapping.material;
                        }
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
        }
    }
}
