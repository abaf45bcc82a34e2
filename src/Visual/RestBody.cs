using System.Collections.Generic;
using UnityEngine;

namespace WolfRiding.Visual
{
    /// <summary>
    /// A body mesh in its rest pose, in body-local space (the body root's space: +z forward, y up),
    /// with the growth of the drawn body divided out. Made once per mesh and shared by every wolf
    /// that wears that mesh, so the tack measured off it is shared too.
    /// </summary>
    public sealed class RestBody
    {
        // Casts test only the triangles of the 5 cm slices along z that the ray crosses.
        private const float SliceDepth = 0.05f;

        private static readonly Dictionary<Mesh, RestBody> Made = new Dictionary<Mesh, RestBody>();

        private readonly string[] _boneNames;
        private readonly Dictionary<int, float> _tops = new Dictionary<int, float>();
        private readonly float _highest;
        private readonly float _sliceStart;
        private readonly List<int>[] _slices;

        public Vector3[] Verts { get; }
        public Vector3[] Normals { get; }
        public int[] Tris { get; }
        public BoneWeight[] Weights { get; }
        public Matrix4x4[] BindPoses { get; }
        /// <summary>Body-local space to the body mesh's own space.</summary>
        public Matrix4x4 RootToMesh { get; }

        private RestBody(SkinnedMeshRenderer body, Transform root)
        {
            Mesh mesh = body.sharedMesh;
            // A grown wolf draws its body larger under the same root; dividing that out keeps
            // body-local the space of a plain wolf, whichever wolf the rest is first made from.
            float growth = body.transform.lossyScale.x / root.lossyScale.x;
            Matrix4x4 meshToRoot = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, Vector3.one / growth)
                                   * root.worldToLocalMatrix * body.transform.localToWorldMatrix;
            RootToMesh = meshToRoot.inverse;

            // The rest pose is the mesh as authored: every bone at its bind pose.
            Vector3[] verts = mesh.vertices;
            Vector3[] normals = mesh.normals;
            Verts = new Vector3[verts.Length];
            Normals = new Vector3[verts.Length];
            _highest = float.MinValue;
            _sliceStart = float.MaxValue;
            for (int v = 0; v < verts.Length; v++)
            {
                Verts[v] = meshToRoot.MultiplyPoint3x4(verts[v]);
                Normals[v] = v < normals.Length ? meshToRoot.MultiplyVector(normals[v]).normalized : Vector3.up;
                _highest = Mathf.Max(_highest, Verts[v].y);
                _sliceStart = Mathf.Min(_sliceStart, Verts[v].z);
            }
            Tris = mesh.triangles;
            Weights = mesh.boneWeights;
            BindPoses = mesh.bindposes;
            _slices = Slice();

            Transform[] bones = body.bones;
            _boneNames = new string[bones.Length];
            for (int i = 0; i < bones.Length; i++)
                _boneNames[i] = bones[i] != null ? bones[i].name : "";
        }

        /// <summary>The rest body of this renderer's mesh, made on first use.</summary>
        public static RestBody For(SkinnedMeshRenderer body, Transform root)
        {
            if (body == null || root == null || body.sharedMesh == null) return null;
            if (!Made.TryGetValue(body.sharedMesh, out RestBody rest))
                Made[body.sharedMesh] = rest = new RestBody(body, root);
            return rest;
        }

        /// <summary>
        /// The wolf's body: the skinned renderer under root with the most vertices. Our own cloth
        /// shells are skinned too, so they are skipped by name.
        /// </summary>
        public static SkinnedMeshRenderer BodyRenderer(Transform root)
        {
            if (root == null) return null;
            SkinnedMeshRenderer best = null;
            foreach (SkinnedMeshRenderer skin in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (skin.sharedMesh == null || skin.name.StartsWith("WolfRiding_")) continue;
                if (best == null || skin.sharedMesh.vertexCount > best.sharedMesh.vertexCount)
                    best = skin;
            }
            return best;
        }

        internal int BoneIndex(string bone) => System.Array.IndexOf(_boneNames, bone);

        /// <summary>The bone with the largest weight on vertex v, "" if it has none.</summary>
        public string DominantBoneName(int v)
        {
            if (Weights == null || v >= Weights.Length) return "";
            BoneWeight w = Weights[v];
            int bone = w.boneIndex0;
            float most = w.weight0;
            if (w.weight1 > most) { bone = w.boneIndex1; most = w.weight1; }
            if (w.weight2 > most) { bone = w.boneIndex2; most = w.weight2; }
            if (w.weight3 > most) bone = w.boneIndex3;
            return bone >= 0 && bone < _boneNames.Length ? _boneNames[bone] : "";
        }

        /// <summary>The bone's rest position in body-local space; zero for a bone the body lacks.</summary>
        public Vector3 BonePosition(string bone)
        {
            int i = BoneIndex(bone);
            if (i < 0 || i >= BindPoses.Length) return Vector3.zero;
            // A bind pose takes mesh space into the bone's space, so its inverse holds the bone's
            // rest place in mesh space.
            return RootToMesh.inverse.MultiplyPoint3x4(BindPoses[i].inverse.MultiplyPoint3x4(Vector3.zero));
        }

        /// <summary>
        /// The back line at z: where a ray down the middle first meets the body. Where it meets
        /// nothing, the highest vertex near z.
        /// </summary>
        public float TopAt(float z)
        {
            // Cached to the millimetre: shells ask this for every vertex they test.
            int key = Mathf.RoundToInt(z * 1000f);
            if (_tops.TryGetValue(key, out float top)) return top;

            if (Cast(new Vector3(0f, _highest + 1f, z), Vector3.down, out Vector3 hit, out _, _highest + 100f))
                top = hit.y;
            else
            {
                // The slice of vertices within 5 cm of the one nearest z.
                float nearest = float.MaxValue;
                foreach (Vector3 p in Verts)
                    nearest = Mathf.Min(nearest, Mathf.Abs(p.z - z));
                top = float.MinValue;
                foreach (Vector3 p in Verts)
                    if (Mathf.Abs(p.z - z) <= nearest + 0.05f)
                        top = Mathf.Max(top, p.y);
            }
            _tops[key] = top;
            return top;
        }

        /// <summary>
        /// The nearest hit of a ray against the body's triangles within maxDistance, both sides of
        /// every triangle; the normal is the vertex normals blended at the hit.
        /// </summary>
        public bool Cast(Vector3 origin, Vector3 dir, out Vector3 hit, out Vector3 normal, float maxDistance)
        {
            dir = dir.normalized;
            // Most casts keep one z, so they try a slice or two.
            float zEnd = origin.z + dir.z * maxDistance;
            int from = Mathf.Clamp(Mathf.FloorToInt((Mathf.Min(origin.z, zEnd) - _sliceStart) / SliceDepth), 0, _slices.Length - 1);
            int to = Mathf.Clamp(Mathf.FloorToInt((Mathf.Max(origin.z, zEnd) - _sliceStart) / SliceDepth), 0, _slices.Length - 1);
            float best = maxDistance;
            int bestTri = -1;
            float bestU = 0f;
            float bestV = 0f;
            for (int slice = from; slice <= to; slice++)
            {
                foreach (int t in _slices[slice])
                {
                    Vector3 a = Verts[Tris[t]];
                    Vector3 e1 = Verts[Tris[t + 1]] - a;
                    Vector3 e2 = Verts[Tris[t + 2]] - a;
                    Vector3 p = Vector3.Cross(dir, e2);
                    float det = Vector3.Dot(e1, p);
                    // Skips slivers (an ellipsoid's pole triangles), whose hits are only rounding.
                    if (Mathf.Abs(det) < 1e-9f) continue;
                    float inv = 1f / det;
                    Vector3 s = origin - a;
                    float u = Vector3.Dot(s, p) * inv;
                    // A small tolerance so a ray along a shared edge hits one of its triangles.
                    if (u < -1e-5f || u > 1.00001f) continue;
                    Vector3 q = Vector3.Cross(s, e1);
                    float v = Vector3.Dot(dir, q) * inv;
                    if (v < -1e-5f || u + v > 1.00001f) continue;
                    float d = Vector3.Dot(e2, q) * inv;
                    if (d < 0f || d > best) continue;
                    best = d;
                    bestTri = t;
                    bestU = u;
                    bestV = v;
                }
            }
            if (bestTri < 0)
            {
                hit = Vector3.zero;
                normal = Vector3.zero;
                return false;
            }
            hit = origin + dir * best;
            normal = (Normals[Tris[bestTri]] * (1f - bestU - bestV) + Normals[Tris[bestTri + 1]] * bestU
                      + Normals[Tris[bestTri + 2]] * bestV).normalized;
            if (normal.sqrMagnitude < 0.5f)
                normal = -dir;
            return true;
        }

        // Sorts the triangles into slices along z, each listing the triangles that reach into it.
        private List<int>[] Slice()
        {
            float end = _sliceStart;
            foreach (Vector3 p in Verts)
                end = Mathf.Max(end, p.z);
            List<int>[] slices = new List<int>[Mathf.FloorToInt((end - _sliceStart) / SliceDepth) + 1];
            for (int i = 0; i < slices.Length; i++)
                slices[i] = new List<int>();
            for (int t = 0; t + 2 < Tris.Length; t += 3)
            {
                float low = Mathf.Min(Verts[Tris[t]].z, Mathf.Min(Verts[Tris[t + 1]].z, Verts[Tris[t + 2]].z));
                float high = Mathf.Max(Verts[Tris[t]].z, Mathf.Max(Verts[Tris[t + 1]].z, Verts[Tris[t + 2]].z));
                for (int i = Mathf.FloorToInt((low - _sliceStart) / SliceDepth); i <= Mathf.FloorToInt((high - _sliceStart) / SliceDepth); i++)
                    slices[i].Add(t);
            }
            return slices;
        }
    }
}
