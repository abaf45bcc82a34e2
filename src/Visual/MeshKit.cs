using UnityEngine;
using UnityEngine.Rendering;

namespace WolfRiding.Visual
{
    /// <summary>
    /// Plain shapes added to a MeshBuilder, and mesh parts put under a transform.
    /// </summary>
    internal static class MeshKit
    {
        /// <summary>A child object drawing mesh with mat; shadows says whether it casts them.</summary>
        public static MeshRenderer Part(Transform parent, string name, Mesh mesh, Material mat, bool shadows)
        {
            GameObject go = new GameObject(name);
            go.layer = parent.gameObject.layer;
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = mat;
            renderer.shadowCastingMode = shadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
            return renderer;
        }

        /// <summary>Moves the children so the meshes' bounds are centred on the object.</summary>
        public static void CenterOnBounds(GameObject go)
        {
            Transform t = go.transform;
            bool any = false;
            Bounds bounds = new Bounds();
            foreach (MeshFilter filter in go.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null) continue;
                foreach (Vector3 v in filter.sharedMesh.vertices)
                {
                    Vector3 p = t.InverseTransformPoint(filter.transform.TransformPoint(v));
                    if (!any) bounds = new Bounds(p, Vector3.zero);
                    else bounds.Encapsulate(p);
                    any = true;
                }
            }
            if (!any) return;
            for (int i = 0; i < t.childCount; i++)
                t.GetChild(i).localPosition -= bounds.center;
        }

        /// <summary>A box of full size, hard edged, uvs at uvPerMeter.</summary>
        public static void Box(MeshBuilder mb, Vector3 centre, Vector3 size, Quaternion rot, float uvPerMeter)
        {
            Vector3[] axes = { Vector3.right, Vector3.up, Vector3.forward };
            float[] half = { size.x * 0.5f, size.y * 0.5f, size.z * 0.5f };
            for (int i = 0; i < 3; i++)
            {
                int iu = (i + 1) % 3;
                int iv = (i + 2) % 3;
                foreach (float sign in new[] { -1f, 1f })
                {
                    Vector3 n = rot * (axes[i] * sign);
                    Vector3 mid = centre + n * half[i];
                    Vector3 u = rot * axes[iu] * half[iu];
                    Vector3 v = rot * axes[iv] * half[iv];
                    float uLength = 2f * half[iu] * uvPerMeter;
                    float vLength = 2f * half[iv] * uvPerMeter;
                    int a = mb.Add(mid - u - v, n, new Vector2(0f, 0f));
                    int b = mb.Add(mid + u - v, n, new Vector2(uLength, 0f));
                    int c = mb.Add(mid + u + v, n, new Vector2(uLength, vLength));
                    int d = mb.Add(mid - u + v, n, new Vector2(0f, vLength));
                    Wind(mb, a, b, c, d);
                }
            }
        }

        public static void Sphere(MeshBuilder mb, Vector3 centre, float radius, int seg, int rings)
        {
            Ellipsoid(mb, centre, Vector3.one * radius, Quaternion.identity, seg, rings);
        }

        /// <summary>An ellipsoid of these radii: seg steps round, rings from pole to pole.</summary>
        public static void Ellipsoid(MeshBuilder mb, Vector3 centre, Vector3 radii, Quaternion rot, int seg, int rings)
        {
            int first = mb.Vertices.Count;
            for (int r = 0; r <= rings; r++)
            {
                float phi = Mathf.PI * r / rings;
                for (int s = 0; s <= seg; s++)
                {
                    float theta = Mathf.PI * 2f * s / seg;
                    Vector3 unit = new Vector3(Mathf.Sin(phi) * Mathf.Cos(theta), Mathf.Cos(phi), Mathf.Sin(phi) * Mathf.Sin(theta));
                    // The surface's normal on a stretched sphere is the unit normal divided by the radii.
                    Vector3 n = rot * new Vector3(unit.x / radii.x, unit.y / radii.y, unit.z / radii.z).normalized;
                    mb.Add(centre + rot * Vector3.Scale(unit, radii), n, new Vector2((float)s / seg, (float)r / rings));
                }
            }
            // Going round with theta and down with phi, this order faces out.
            for (int r = 0; r < rings; r++)
            {
                for (int s = 0; s < seg; s++)
                {
                    int a = first + r * (seg + 1) + s;
                    int d = a + seg + 1;
                    mb.Quad(a, a + 1, d + 1, d);
                }
            }
        }

        /// <summary>
        /// A ring round rot's y axis: radius to the tube's middle, tube its thickness, uvs tiled
        /// uTiles times round the ring and vTiles round the tube.
        /// </summary>
        public static void Torus(MeshBuilder mb, Vector3 centre, Quaternion rot, float radius, float tube,
                                 int seg, int tubeSeg, float uTiles, float vTiles)
        {
            int first = mb.Vertices.Count;
            for (int i = 0; i <= seg; i++)
            {
                float a = Mathf.PI * 2f * i / seg;
                Vector3 round = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                for (int j = 0; j <= tubeSeg; j++)
                {
                    float b = Mathf.PI * 2f * j / tubeSeg;
                    Vector3 n = round * Mathf.Cos(b) + Vector3.up * Mathf.Sin(b);
                    mb.Add(centre + rot * (round * radius + n * tube), rot * n,
                           new Vector2((float)i / seg * uTiles, (float)j / tubeSeg * vTiles));
                }
            }
            for (int i = 0; i < seg; i++)
            {
                for (int j = 0; j < tubeSeg; j++)
                {
                    int a = first + i * (tubeSeg + 1) + j;
                    int d = a + tubeSeg + 1;
                    Wind(mb, a, a + 1, d + 1, d);
                }
            }
        }

        // A quad wound so its front agrees with its vertex normals.
        private static void Wind(MeshBuilder mb, int a, int b, int c, int d)
        {
            Vector3 pa = mb.Vertices[a];
            Vector3 facing = Vector3.Cross(mb.Vertices[b] - pa, mb.Vertices[c] - pa);
            if (Vector3.Dot(facing, mb.Normals[a] + mb.Normals[c]) >= 0f) mb.Quad(a, b, c, d);
            else mb.Quad(a, d, c, b);
        }
    }
}
