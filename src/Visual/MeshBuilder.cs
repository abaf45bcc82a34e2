using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace WolfRiding.Visual
{
    /// <summary>
    /// A mesh being put together: vertices with normals and uvs, and quads of two triangles.
    /// </summary>
    internal sealed class MeshBuilder
    {
        public readonly List<Vector3> Vertices = new List<Vector3>();
        public readonly List<Vector3> Normals = new List<Vector3>();
        private readonly List<Vector2> _uvs = new List<Vector2>();
        private readonly List<int> _tris = new List<int>();

        public int Add(Vector3 position, Vector3 normal, Vector2 uv)
        {
            Vertices.Add(position);
            Normals.Add(normal);
            _uvs.Add(uv);
            return Vertices.Count - 1;
        }

        /// <summary>Two triangles a-b-c and a-c-d; the front is where Cross(b - a, c - a) points.</summary>
        public void Quad(int a, int b, int c, int d)
        {
            _tris.AddRange(new[] { a, b, c, a, c, d });
        }

        internal bool Empty => _tris.Count == 0;

        internal Mesh ToMesh(string name)
        {
            Mesh mesh = new Mesh { name = name };
            // Past the 16-bit index range the mesh needs 32-bit indices.
            if (Vertices.Count > 65000)
                mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(Vertices);
            mesh.SetNormals(Normals);
            mesh.SetUVs(0, _uvs);
            mesh.SetTriangles(_tris, 0, true);
            mesh.RecalculateBounds();
            return mesh;
        }
    }

    /// <summary>
    /// The pieces on one bone: a mesh builder per material, baked to one mesh per material.
    /// </summary>
    internal sealed class PartSet
    {
        // Few materials per bone, so a list kept in first-use order is enough.
        private readonly List<(Material Mat, MeshBuilder Builder)> _builders = new List<(Material, MeshBuilder)>();

        public MeshBuilder this[Material mat]
        {
            get
            {
                foreach ((Material known, MeshBuilder builder) in _builders)
                    if (ReferenceEquals(known, mat)) return builder;
                MeshBuilder made = new MeshBuilder();
                _builders.Add((mat, made));
                return made;
            }
        }

        public List<(Mesh, Material)> Bake(string name)
        {
            List<(Mesh, Material)> baked = new List<(Mesh, Material)>();
            foreach ((Material mat, MeshBuilder builder) in _builders)
            {
                if (!builder.Empty)
                    baked.Add((builder.ToMesh(name + "_" + baked.Count), mat));
            }
            return baked;
        }

        /// <summary>Bakes and puts each mesh under parent as a renderer named name.</summary>
        public void Emit(Transform parent, string name)
        {
            foreach ((Mesh mesh, Material mat) in Bake(parent.name + "_" + name))
                MeshKit.Part(parent, name, mesh, mat, true);
        }
    }
}
