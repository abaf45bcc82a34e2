// Stand-in for UnityEngine's Object: names, ids, the destroyed-equals-null rule, Instantiate and Destroy.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        private string _name = "";

        // Set once the object is gone; from then on it compares equal to null.
        internal bool Destroyed;

        public HideFlags hideFlags;

        public string name
        {
            get => GetName();
            set => SetName(value);
        }

        // A component's name is its game object's name.
        internal virtual string GetName() => _name;

        internal virtual void SetName(string value) => _name = value ?? "";

        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static implicit operator bool(Object obj) => !IsNull(obj);

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a);
            bool bNull = IsNull(b);
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);

        public override int GetHashCode() => _id;

        public int GetInstanceID() => _id;

        private static bool IsNull(Object obj) => ReferenceEquals(obj, null) || obj.Destroyed;

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, null, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Cloner.Clone(original, null, position, rotation);

        public static T Instantiate<T>(T original, Transform parent) where T : Object =>
            (T)Cloner.Clone(original, parent, null, null);

        // Takes effect at the end of the frame (EngineLoop).
        public static void Destroy(Object obj)
        {
            if (!IsNull(obj)) EngineLoop.PendingDestroys.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            if (obj is GameObject go) go.DestroyNow();
            else if (obj is Component c) c.DestroyNow();
            else obj.Destroyed = true;
        }

        // Components of live game objects that are active in the hierarchy (prefabs under their
        // inactive container are left out).
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            List<T> found = new List<T>();
            foreach (GameObject go in GameObject.ActiveObjects())
                foreach (Component c in go.Components)
                    if (c is T t && !c.Destroyed) found.Add(t);
            return found.ToArray();
        }
    }

    public enum FindObjectsSortMode
    {
        None
    }

    public enum HideFlags
    {
        None = 0,
        DontUnloadUnusedAsset = 32
    }
}
