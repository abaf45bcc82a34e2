// Stand-in for UnityEngine's physics parts: Rigidbody (velocity, gravity, flat ground at 0) and colliders.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Rigidbody : Component
    {
        // Runtime state: not copied by Instantiate.
        private Vector3 m_Velocity;

        public bool isKinematic;
        public float mass = 1f;
        public RigidbodyInterpolation interpolation;

        public Vector3 linearVelocity
        {
            get => m_Velocity;
            set => m_Velocity = value;
        }

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        // Only VelocityChange is used: the force is added to the velocity as it is.
        public void AddForce(Vector3 force, ForceMode mode) => m_Velocity += force;

        // After FixedUpdate: gravity on every body, velocity times time, and the flat ground at height 0.
        internal static void Integrate(float dt)
        {
            List<Rigidbody> bodies = new List<Rigidbody>();
            foreach (GameObject go in GameObject.ActiveObjects())
                bodies.AddRange(go.GetComponents<Rigidbody>());
            foreach (Rigidbody body in bodies)
            {
                if (body.isKinematic || body.Destroyed) continue;
                body.m_Velocity.y -= 9.81f * dt;
                Vector3 p = body.position + body.m_Velocity * dt;
                if (p.y < 0f)
                {
                    p.y = 0f;
                    if (body.m_Velocity.y < 0f) body.m_Velocity.y = 0f;
                }
                body.position = p;
            }
        }
    }

    public enum ForceMode
    {
        VelocityChange = 2
    }

    public enum RigidbodyInterpolation
    {
        None,
        Interpolate
    }

    public class Collider : Component
    {
        [SerializeField]
        private bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set => m_Enabled = value;
        }

        // The world box around the shape.
        public Bounds bounds => WorldBox(transform, LocalBox());

        internal virtual Bounds LocalBox() => new Bounds(Vector3.zero, Vector3.zero);

        // The axis-aligned world box around a local box's eight corners.
        internal static Bounds WorldBox(Transform t, Bounds local)
        {
            Matrix4x4 m = t.localToWorldMatrix;
            Bounds b = new Bounds(m.MultiplyPoint3x4(local.min), Vector3.zero);
            for (int i = 1; i < 8; i++)
            {
                Vector3 corner = new Vector3((i & 1) == 0 ? local.min.x : local.max.x,
                                             (i & 2) == 0 ? local.min.y : local.max.y,
                                             (i & 4) == 0 ? local.min.z : local.max.z);
                b.Encapsulate(m.MultiplyPoint3x4(corner));
            }
            return b;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        internal override Bounds LocalBox() => new Bounds(center, size);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        // The length axis: 0 x, 1 y, 2 z.
        public int direction = 1;

        internal override Bounds LocalBox()
        {
            float across = radius * 2f;
            float along = Mathf.Max(height, across);
            return new Bounds(center, new Vector3(direction == 0 ? along : across, direction == 1 ? along : across,
                                                  direction == 2 ? along : across));
        }
    }
}
