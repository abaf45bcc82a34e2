// Stand-in for UnityEngine's Mesh: vertex data, submeshes, skin weights and bounds as plain arrays.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        // Internal so that BakeMesh can fill a mesh without going through lists.
        internal Vector3[] Vertices = new Vector3[0];
        internal Vector3[] Normals = new Vector3[0];
        internal Vector2[] Uv = new Vector2[0];
        internal List<int[]> Submeshes = new List<int[]> { new int[0] };
        private BoneWeight[] _boneWeights = new BoneWeight[0];
        private Matrix4x4[] _bindposes = new Matrix4x4[0];

        public IndexFormat indexFormat = IndexFormat.UInt16;
        public Bounds bounds;

        // Meshes made here are always readable.
        public bool isReadable => true;

        public int vertexCount => Vertices.Length;

        public Vector3[] vertices => (Vector3[])Vertices.Clone();

        public Vector3[] normals => (Vector3[])Normals.Clone();

        public BoneWeight[] boneWeights
        {
            get => (BoneWeight[])_boneWeights.Clone();
            set => _boneWeights = (BoneWeight[])value.Clone();
        }

        public Matrix4x4[] bindposes
        {
            get => (Matrix4x4[])_bindposes.Clone();
            set => _bindposes = (Matrix4x4[])value.Clone();
        }

        // All submeshes' indices in a row.
        public int[] triangles
        {
            get
            {
                List<int> all = new List<int>();
                foreach (int[] sub in Submeshes) all.AddRange(sub);
                return all.ToArray();
            }
        }

        public int subMeshCount
        {
            get => Submeshes.Count;
            set
            {
                while (Submeshes.Count < value) Submeshes.Add(new int[0]);
                if (Submeshes.Count > value) Submeshes.RemoveRange(value, Submeshes.Count - value);
            }
        }

        public int[] GetTriangles(int submesh) => (int[])Submeshes[submesh].Clone();

        public void SetVertices(List<Vector3> inVertices) => Vertices = inVertices.ToArray();

        public void SetNormals(List<Vector3> inNormals) => Normals = inNormals.ToArray();

        public void SetUVs(int channel, List<Vector2> uvs)
        {
            // Only the first channel is kept; nothing reads the others.
            if (channel == 0) Uv = uvs.ToArray();
        }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true)
        {
            // Unity logs an error and sets nothing for a submesh index at or past subMeshCount or
            // for indices past the vertex count, but this stub grows the submesh list and checks
            // no index.
            if (submesh >= Submeshes.Count) subMeshCount = submesh + 1;
            Submeshes[submesh] = triangles.ToArray();
            if (calculateBounds) RecalculateBounds();
        }

        public void GetVertices(List<Vector3> vertices)
        {
            vertices.Clear();
            vertices.AddRange(Vertices);
        }

        public void RecalculateBounds()
        {
            if (Vertices.Length == 0)
            {
                bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            Bounds b = new Bounds(Vertices[0], Vector3.zero);
            foreach (Vector3 v in Vertices) b.Encapsulate(v);
            bounds = b;
        }

        // Nothing is shaded here, so tangents are not kept.
        public void RecalculateTangents()
        {
        }
    }
}
