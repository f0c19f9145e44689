// Plain stand-ins for Unity's Mesh and Bounds.
namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];

        public Vector3[] normals { get; set; } = new Vector3[0];

        public Vector2[] uv { get; set; } = new Vector2[0];

        /// <summary>Three vertex indices per triangle.</summary>
        public int[] triangles { get; set; } = new int[0];

        public int vertexCount => vertices == null ? 0 : vertices.Length;

        public Bounds bounds { get; set; }

        /// <summary>
        /// Each vertex gets the normalised sum of the normals of the triangles that use it, the
        /// larger triangles weighing more. Vertices are not merged by position, so a seam stays
        /// sharp, as in Unity.
        /// </summary>
        public void RecalculateNormals()
        {
            Vector3[] sums = new Vector3[vertexCount];
            int[] indices = triangles ?? new int[0];
            for (int i = 0; i + 2 < indices.Length; i += 3)
            {
                Vector3 a = vertices[indices[i]];
                Vector3 b = vertices[indices[i + 1]];
                Vector3 c = vertices[indices[i + 2]];
                // The cross product's length is twice the triangle's area.
                Vector3 face = Vector3.Cross(b - a, c - a);
                sums[indices[i]] = sums[indices[i]] + face;
                sums[indices[i + 1]] = sums[indices[i + 1]] + face;
                sums[indices[i + 2]] = sums[indices[i + 2]] + face;
            }
            for (int i = 0; i < sums.Length; i++)
            {
                Vector3 sum = sums[i];
                // A vertex on no triangle, or only on degenerate ones, keeps a zero normal.
                if (sum.x * sum.x + sum.y * sum.y + sum.z * sum.z > 0f)
                {
                    sums[i] = sum.normalized;
                }
            }
            normals = sums;
        }

        public void RecalculateBounds()
        {
            if (vertexCount == 0)
            {
                bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            Vector3 min = vertices[0];
            Vector3 max = vertices[0];
            foreach (Vector3 v in vertices)
            {
                min = new Vector3(v.x < min.x ? v.x : min.x, v.y < min.y ? v.y : min.y, v.z < min.z ? v.z : min.z);
                max = new Vector3(v.x > max.x ? v.x : max.x, v.y > max.y ? v.y : max.y, v.z > max.z ? v.z : max.z);
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            this.size = size;
        }

        public Vector3 center { get; set; }

        public Vector3 size { get; set; }

        public Vector3 min => center - size * 0.5f;

        public Vector3 max => center + size * 0.5f;
    }
}
