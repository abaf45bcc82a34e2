// Stand-in for Unity's Instantiate copying: a hierarchy copied with its serialized fields, references remapped.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Cloner
    {
        private static readonly Dictionary<Type, FieldInfo[]> Serialized = new Dictionary<Type, FieldInfo[]>();

        public static Object Clone(Object original, Transform parent, Vector3? position, Quaternion? rotation)
        {
            // Only null is checked here; a Material or ScriptableObject then fails the cast below
            // with InvalidCastException, while Unity copies such objects too.
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            // Only game objects and components are instantiated here.
            GameObject source = original as GameObject ?? ((Component)original).gameObject;

            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            List<GameObject> sources = source.Subtree();
            foreach (GameObject from in sources)
            {
                GameObject to = new GameObject(from.name);
                // Kept off until the whole copy is in place, so nothing wakes half-built.
                to.SetActiveQuietly(false);
                map[from] = to;
                map[from.transform] = to.transform;
                foreach (Component c in from.Components)
                    if (!(c is Transform) && !c.Destroyed) map[c] = to.AddQuietly(c.GetType());
            }
            foreach (GameObject from in sources)
            {
                GameObject to = (GameObject)map[from];
                to.layer = from.layer;
                to.tag = from.tag;
                Transform t = to.transform;
                t.localPosition = from.transform.localPosition;
                t.localRotation = from.transform.localRotation;
                t.localScale = from.transform.localScale;
                if (from != source) t.SetParent((Transform)map[from.transform.parent], false);
                foreach (Component c in from.Components)
                    if (!(c is Transform) && !c.Destroyed) CopyFields(c, map[c], map, 0);
            }

            GameObject root = (GameObject)map[source];
            root.name = source.name + "(Clone)";
            // Under a parent the copy keeps the original's local pose.
            if (parent != null) root.transform.SetParent(parent, false);
            if (position.HasValue) root.transform.SetPositionAndRotation(position.Value, rotation.Value);

            // Each copy takes its original's active flag, then what is active wakes, parents first.
            List<GameObject> before = root.ActiveSubtree();
            foreach (GameObject from in sources)
                ((GameObject)map[from]).SetActiveQuietly(from.activeSelf);
            GameObject.Reconcile(before, root.ActiveSubtree());
            return map[original];
        }

        private static void CopyFields(object from, object to, Dictionary<Object, Object> map, int depth)
        {
            foreach (FieldInfo field in FieldsOf(from.GetType()))
            {
                if (Copy(field.GetValue(from), field.FieldType, map, depth, out object value))
                    field.SetValue(to, value);
            }
        }

        // Copies one value by Unity's rules; false when the value is not serialized and stays as built.
        private static bool Copy(object value, Type type, Dictionary<Object, Object> map, int depth, out object copy)
        {
            copy = value;
            if (depth > 10) return false;
            if (typeof(Object).IsAssignableFrom(type))
            {
                if (value is Object obj && map.TryGetValue(obj, out Object mapped)) copy = mapped;
                return true;
            }
            if (type.IsPrimitive || type.IsEnum || type == typeof(string)) return true;
            // A null field stays null here; Unity fills a null field of a [Serializable] class
            // with a new instance.
            if (value == null) return IsSerializable(type);
            // Any struct is copied here, while Unity keeps a custom struct field only when its
            // type is marked [Serializable].
            if (type.IsValueType)
            {
                // The boxed copy already holds the plain fields; only its references need the rules.
                copy = value;
                foreach (FieldInfo field in FieldsOf(type))
                    if (!field.FieldType.IsPrimitive && Copy(field.GetValue(value), field.FieldType, map, depth + 1, out object inner))
                        field.SetValue(copy, inner);
                return true;
            }
            if (type.IsArray && type.GetArrayRank() == 1)
            {
                Type element = type.GetElementType();
                Array source = (Array)value;
                Array array = Array.CreateInstance(element, source.Length);
                for (int i = 0; i < source.Length; i++)
                {
                    if (!Copy(source.GetValue(i), element, map, depth + 1, out object item)) return false;
                    array.SetValue(item, i);
                }
                copy = array;
                return true;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type element = type.GetGenericArguments()[0];
                IList list = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value)
                {
                    if (!Copy(item, element, map, depth + 1, out object itemCopy)) return false;
                    list.Add(itemCopy);
                }
                copy = list;
                return true;
            }
            // An instance of a derived class is not copied here, and a list or array holding one
            // is skipped whole, while Unity copies it as the declared type.
            if (IsSerializable(type) && value.GetType() == type)
            {
                copy = New(type);
                CopyFields(value, copy, map, depth + 1);
                return true;
            }
            return false;
        }

        private static bool IsSerializable(Type type) =>
            type.IsClass && !typeof(Delegate).IsAssignableFrom(type) && type.IsDefined(typeof(SerializableAttribute), false)
            && !type.IsGenericType;

        private static object New(Type type)
        {
            ConstructorInfo ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return ctor != null ? ctor.Invoke(null) : RuntimeHelpers.GetUninitializedObject(type);
        }

        // Public and [SerializeField] instance fields, declared up the hierarchy down to Component.
        private static FieldInfo[] FieldsOf(Type type)
        {
            if (Serialized.TryGetValue(type, out FieldInfo[] fields)) return fields;
            List<FieldInfo> list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(Component) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                    if (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) list.Add(f);
                }
            }
            fields = list.ToArray();
            Serialized[type] = fields;
            return fields;
        }
    }

    // Stand-in for UnityEngine's SerializeField: a non-public field that Instantiate copies.
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }
}
