// Stand-in for UnityEngine's Component: a part of a game object, with the same lookups as the object.
namespace UnityEngine
{
    public class Component : Object
    {
        private GameObject _gameObject;

        public GameObject gameObject => _gameObject;

        public Transform transform => _gameObject.transform;

        internal override string GetName() => _gameObject.name;

        internal override void SetName(string value) => _gameObject.name = value;

        internal virtual void Attach(GameObject go) => _gameObject = go;

        // Lifecycle hooks the game object calls; MonoBehaviour turns them into Awake, OnEnable, ...
        internal virtual void Wake()
        {
        }

        internal virtual void Sleep()
        {
        }

        internal virtual void Gone()
        {
        }

        // Removes this component alone: OnDisable and OnDestroy, then it compares equal to null.
        internal void DestroyNow()
        {
            if (Destroyed) return;
            if (this is Transform)
            {
                _gameObject.DestroyNow();
                return;
            }
            if (_gameObject.activeInHierarchy) Sleep();
            Gone();
            Destroyed = true;
            _gameObject.Components.Remove(this);
        }

        public T GetComponent<T>() => _gameObject.GetComponent<T>();

        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>(bool includeInactive = false) => _gameObject.GetComponentInParent<T>(includeInactive);
    }
}
