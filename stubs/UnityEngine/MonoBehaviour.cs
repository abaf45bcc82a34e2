// Stand-in for UnityEngine's MonoBehaviour: script messages found by reflection and called, and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.Start(this, routine);

        // Nothing here is invoked by name (no Invoke), so there is nothing to cancel.
        public void CancelInvoke()
        {
        }

        internal override void Sleep()
        {
            base.Sleep();
            // Switching the object off stops its coroutines, as in Unity.
            EngineLoop.StopAll(this);
        }

        internal override void Gone()
        {
            base.Gone();
            EngineLoop.StopAll(this);
        }

        internal override void OnLifecycle(string message) => SendMessageNow(message);

        // Calls the parameterless method of that name (any visibility, declared here or on a base
        // script class); an exception is logged, as Unity does, and the game goes on.
        internal void SendMessageNow(string message)
        {
            MethodInfo method = Find(GetType(), message);
            if (method == null) return;
            try
            {
                method.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        private static MethodInfo Find(Type type, string message)
        {
            if (Messages.TryGetValue((type, message), out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                                    null, Type.EmptyTypes, null);
                if (found != null) break;
            }
            Messages[(type, message)] = found;
            return found;
        }
    }
}
