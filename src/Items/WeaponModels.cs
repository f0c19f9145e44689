using UnityEngine;

namespace EternalMeteor.Items
{
    /// <summary>
    /// Puts the generated models on the vanilla rigs the weapons borrow: each part's own mesh filter is
    /// pointed at the generated mesh and does not move. Only what the prefab already draws is replaced: a
    /// part with no mesh of its own keeps its look.
    /// </summary>
    internal static class WeaponModels
    {
        /// <summary>
        /// Replaces the mesh a part is drawn with, leaving the part, its rig position and everything attached
        /// where it is. <paramref name="skip"/> is one child subtree left untouched, for a child that gets its
        /// own model.
        /// </summary>
        internal static void Swap(Transform part, Mesh mesh, Transform skip)
        {
            // A missing mesh leaves the part untouched, including its other filters.
            if (mesh == null)
            {
                Log.Warning("Strange", part.name + ": model missing, it keeps the vanilla look");
                return;
            }

            // The first drawn mesh filter under the part takes the model; any further drawn one is hidden.
            MeshFilter parent = null;
            foreach (MeshFilter filter in part.GetComponentsInChildren<MeshFilter>(true))
            {
                // Filters inside the skipped subtree are neither replaced nor hidden.
                if (skip != null && filter.transform.IsChildOf(skip))
                {
                    continue;
                }

                // The first filter found under the part with a renderer takes the mesh, even if it
                // sits on a child.
                if (parent == null && filter.GetComponent<MeshRenderer>() != null)
                {
                    parent = filter;
                    continue;
                }

                MeshRenderer extra = filter.GetComponent<MeshRenderer>();
                // Only the renderer is turned off; the extra filter's mesh is left as it was.
                if (extra != null)
                {
                    extra.enabled = false;
                    Log.Info("Strange", part.name + ": hid " + filter.name + ", the generated model replaces it");
                }
            }

            MeshRenderer renderer = parent != null ? parent.GetComponent<MeshRenderer>() : null;
            if (renderer == null)
            {
                Log.Warning("Strange", part.name + ": no mesh to replace, it keeps the vanilla look");
                return;
            }

            // sharedMesh changes the prefab's own filter, so every copy made from it draws the new
            // mesh.
            parent.sharedMesh = mesh;
            renderer.sharedMaterials = new[] { StrangeAssets.Material(renderer.sharedMaterial) };
            Transform drawn = parent.transform;
            Log.Info("Strange", string.Format("{0}/{1}: {2} at {3}, turned {4}, ",
                part.name, drawn == part ? "." : drawn.name, mesh.name, drawn.localPosition, drawn.localEulerAngles)
                + string.Format("scale {0}", drawn.localScale));
        }
    }
}
