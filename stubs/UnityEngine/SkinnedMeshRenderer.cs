// Stand-in for UnityEngine's SkinnedMeshRenderer: a mesh bound to bones; BakeMesh really skins it.
namespace UnityEngine
{
    public class SkinnedMeshRenderer : Renderer
    {
        [SerializeField]
        private Transform[] m_Bones = new Transform[0];
        [SerializeField]
        private bool m_HasLocalBounds;
        [SerializeField]
        private Bounds m_LocalBounds;

        public Mesh sharedMesh;
        public Transform rootBone;

        public Transform[] bones
        {
            get => (Transform[])m_Bones.Clone();
            set => m_Bones = value == null ? new Transform[0] : (Transform[])value.Clone();
        }

        // Relative to the root bone; the mesh's own bounds until set.
        public Bounds localBounds
        {
            get => m_HasLocalBounds || sharedMesh == null ? m_LocalBounds : sharedMesh.bounds;
            set
            {
                m_LocalBounds = value;
                m_HasLocalBounds = true;
            }
        }

        internal override Transform BoundsSpace() => rootBone != null ? rootBone : transform;

        internal override Bounds LocalBounds() => localBounds;

        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);

        // The mesh as the bones pose it now, in the renderer's space: each vertex is carried by its
        // weighted bones (bind pose, then the bone's current place). Without useScale the
        // renderer's own scale is left out.
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (sharedMesh == null) return;
            Matrix4x4 toRenderer = useScale
                ? transform.worldToLocalMatrix
                : Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            Matrix4x4[] bindposes = sharedMesh.bindposes;
            Matrix4x4[] skin = new Matrix4x4[m_Bones.Length];
            for (int i = 0; i < skin.Length; i++)
            {
                Matrix4x4 bind = i < bindposes.Length ? bindposes[i] : Matrix4x4.identity;
                skin[i] = m_Bones[i] != null ? toRenderer * m_Bones[i].localToWorldMatrix * bind : toRenderer * transform.localToWorldMatrix;
            }

            Vector3[] vertices = sharedMesh.vertices;
            Vector3[] normals = sharedMesh.normals;
            BoneWeight[] weights = sharedMesh.boneWeights;
            for (int v = 0; v < vertices.Length; v++)
            {
                if (v >= weights.Length || skin.Length == 0) continue;
                BoneWeight w = weights[v];
                // A vertex with no weight at all follows its first bone.
                float total = w.weight0 + w.weight1 + w.weight2 + w.weight3;
                if (total <= 0f)
                {
                    w.weight0 = 1f;
                    total = 1f;
                }
                Vector3 p = Vector3.zero;
                Vector3 n = Vector3.zero;
                Add(skin, w.boneIndex0, w.weight0 / total, vertices[v], v < normals.Length ? normals[v] : Vector3.zero, ref p, ref n);
                Add(skin, w.boneIndex1, w.weight1 / total, vertices[v], v < normals.Length ? normals[v] : Vector3.zero, ref p, ref n);
                Add(skin, w.boneIndex2, w.weight2 / total, vertices[v], v < normals.Length ? normals[v] : Vector3.zero, ref p, ref n);
                Add(skin, w.boneIndex3, w.weight3 / total, vertices[v], v < normals.Length ? normals[v] : Vector3.zero, ref p, ref n);
                vertices[v] = p;
                if (v < normals.Length) normals[v] = n.normalized;
            }

            // Only positions, normals, the first UV channel and the submesh indices reach the
            // baked mesh, and no blend shapes are applied, unlike Unity's BakeMesh, which applies
            // the renderer's blend shape weights.
            mesh.Vertices = vertices;
            mesh.Normals = normals;
            mesh.Uv = (Vector2[])sharedMesh.Uv.Clone();
            mesh.Submeshes = sharedMesh.Submeshes.ConvertAll(sub => (int[])sub.Clone());
            mesh.RecalculateBounds();
        }

        private static void Add(Matrix4x4[] skin, int bone, float weight, Vector3 vertex, Vector3 normal, ref Vector3 p, ref Vector3 n)
        {
            if (weight <= 0f || bone < 0 || bone >= skin.Length) return;
            p += skin[bone].MultiplyPoint3x4(vertex) * weight;
            n += skin[bone].MultiplyVector(normal) * weight;
        }
    }
}
