using UnityEngine;

namespace WolfRiding.Visual
{
    /// <summary>
    /// One wolf's root, body renderer and shared rest body, and the frames that tack parts built
    /// in body-local space hang on.
    /// </summary>
    public sealed class BodyRig
    {
        public Transform Root { get; }
        public SkinnedMeshRenderer Body { get; }
        public RestBody Rest { get; }

        public BodyRig(Transform root)
        {
            Root = root;
            Body = RestBody.BodyRenderer(root);
            Rest = RestBody.For(Body, root);
        }

        public bool Valid => Root != null && Body != null && Rest != null;

        /// <summary>
        /// The wolf's drawn size against a plain wolf, whose body is drawn at scale 1: star growth
        /// scales the body's visual, a cub its root, and both show in the body's lossy scale.
        /// </summary>
        public float Size => Body != null ? Body.transform.lossyScale.x : 1f;

        /// <summary>
        /// A child of the bone, made once and found again by name, whose space is body-local while
        /// the bone is at rest; what is built in body-local space under it follows the bone.
        /// </summary>
        public Transform Frame(string bone, string name)
        {
            int index = Rest != null ? Rest.BoneIndex(bone) : -1;
            Transform parent = index >= 0 && index < Body.bones.Length ? Body.bones[index] : null;
            // A body without that bone gets the frame on the root, body-local as it is.
            bool onBone = parent != null && index < Rest.BindPoses.Length;
            if (!onBone) parent = Root;

            Transform frame = parent.Find(name);
            if (frame != null) return frame;

            frame = new GameObject(name).transform;
            frame.SetParent(parent, false);
            if (onBone)
            {
                // Body-local to mesh space, then mesh space into the bone's own space at rest.
                Matrix4x4 local = Rest.BindPoses[index] * Rest.RootToMesh;
                Vector3 right = local.MultiplyVector(Vector3.right);
                Vector3 up = local.MultiplyVector(Vector3.up);
                Vector3 forward = local.MultiplyVector(Vector3.forward);
                frame.localPosition = local.MultiplyPoint3x4(Vector3.zero);
                frame.localRotation = Quaternion.LookRotation(forward, up);
                frame.localScale = new Vector3(right.magnitude, up.magnitude, forward.magnitude);
            }
            return frame;
        }
    }
}
