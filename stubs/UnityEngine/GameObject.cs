// Stand-in for UnityEngine's GameObject: a named node holding components, with activation and lookups.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        // Every live game object, in creation order; the frame loop and FindObjectsByType walk it.
        internal static readonly List<GameObject> All = new List<GameObject>();

        internal readonly List<Component> Components = new List<Component>();
        private bool _activeSelf = true;

        public int layer;
        public string tag = "Untagged";

        public GameObject(string name)
        {
            this.name = name;
            Transform t = new Transform();
            t.Attach(this);
            Components.Add(t);
            transform = t;
            All.Add(this);
        }

        public Transform transform { get; }

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy =>
            !Destroyed && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            List<GameObject> before = ActiveSubtree();
            _activeSelf = value;
            Reconcile(before, ActiveSubtree());
        }

        // Sets the flag without lifecycle calls (Instantiate copies it before waking the copy).
        internal void SetActiveQuietly(bool value) => _activeSelf = value;

        internal List<GameObject> ActiveSubtree() => Subtree().FindAll(go => go.activeInHierarchy);

        // Every object active in the hierarchy, parents first; inactive subtrees (the prefab
        // containers) are skipped whole.
        internal static List<GameObject> ActiveObjects()
        {
            List<GameObject> list = new List<GameObject>();
            foreach (GameObject go in All)
                if (go.transform.parent == null) CollectActive(go, list);
            return list;
        }

        private static void CollectActive(GameObject go, List<GameObject> list)
        {
            if (!go._activeSelf) return;
            list.Add(go);
            foreach (Transform child in go.transform.Children)
                CollectActive(child.gameObject, list);
        }

        // Wakes (Awake, OnEnable) what became active in the hierarchy and puts to sleep (OnDisable,
        // coroutines stopped) what stopped being so.
        internal static void Reconcile(List<GameObject> before, List<GameObject> after)
        {
            foreach (GameObject go in before)
                if (!after.Contains(go))
                    foreach (Component c in go.Components.ToArray()) c.Sleep();
            foreach (GameObject go in after)
                if (!before.Contains(go))
                    foreach (Component c in go.Components.ToArray()) c.Wake();
        }

        // This object and all its descendants, parents before children.
        internal List<GameObject> Subtree()
        {
            List<GameObject> list = new List<GameObject>();
            Collect(transform, list);
            return list;
        }

        private static void Collect(Transform t, List<GameObject> list)
        {
            list.Add(t.gameObject);
            foreach (Transform child in t.Children)
                Collect(child, list);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            Component c = AddQuietly(componentType);
            if (activeInHierarchy) c.Wake();
            return c;
        }

        // Adds without Awake (Instantiate wakes the copy once all its fields are in place).
        internal Component AddQuietly(Type componentType)
        {
            Component c = (Component)Activator.CreateInstance(componentType, true);
            c.Attach(this);
            Components.Add(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in Components)
                if (!c.Destroyed && c is T t) return t;
            return default;
        }

        public T[] GetComponents<T>()
        {
            List<T> list = new List<T>();
            AddOwn(list);
            return list.ToArray();
        }

        private void AddOwn<T>(List<T> list)
        {
            foreach (Component c in Components)
                if (!c.Destroyed && c is T t) list.Add(t);
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> list = new List<T>();
            foreach (GameObject go in Subtree())
                if (includeInactive || go.activeInHierarchy) go.AddOwn(list);
            return list.ToArray();
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        // OnDisable and OnDestroy for the whole subtree, then it is gone and compares equal to null.
        internal void DestroyNow()
        {
            if (Destroyed) return;
            List<GameObject> tree = Subtree();
            foreach (GameObject go in tree)
            {
                bool active = go.activeInHierarchy;
                foreach (Component c in go.Components.ToArray())
                {
                    if (active) c.Sleep();
                    c.Gone();
                }
            }
            transform.DetachFromParent();
            foreach (GameObject go in tree)
            {
                go.Destroyed = true;
                foreach (Component c in go.Components)
                    c.Destroyed = true;
                All.Remove(go);
            }
        }
    }
}
