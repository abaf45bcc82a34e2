// Stand-in for UnityEngine's Camera and Animator: plain behaviours with the settings callers read.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;

        // The first enabled camera, on an active object, tagged MainCamera.
        public static Camera main
        {
            get
            {
                foreach (Camera cam in FindObjectsByType<Camera>(FindObjectsSortMode.None))
                    if (cam.enabled && cam.gameObject.tag == "MainCamera") return cam;
                return null;
            }
        }
    }

    public class Animator : Behaviour
    {
        [SerializeField]
        private AnimatorControllerParameter[] m_Parameters = new AnimatorControllerParameter[0];

        // No avatar here.
        public bool isHuman => false;

        public AnimatorControllerParameter[] parameters => (AnimatorControllerParameter[])m_Parameters.Clone();

        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => null;

        // Nothing is animated: the pose stays as the transforms hold it.
        public void Rebind()
        {
        }

        public void Update(float deltaTime)
        {
        }
    }

    [System.Serializable]
    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
    }

    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Int = 3,
        Bool = 4,
        Trigger = 9
    }

    public enum HumanBodyBones
    {
        Hips = 0
    }
}
