// Stand-in only (no Unity counterpart): the frame loop that the host drives, with coroutines and physics.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class EngineLoop
    {
        internal static readonly List<Object> PendingDestroys = new List<Object>();
        private static readonly List<Coroutine> Routines = new List<Coroutine>();

        public static bool HasWaitingCoroutines => Routines.Count > 0;

        // One frame: Start, Update, coroutines, FixedUpdate and physics, LateUpdate, end of frame,
        // then the pending destroys.
        public static void Step(float deltaTime = 0.02f)
        {
            Time.deltaTime = deltaTime;
            Time.fixedDeltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;

            StartAll();
            Send("Update");
            Resume(Wait.Frame);
            // Unity runs FixedUpdate and its physics step before Update, zero or more times a
            // frame on a fixed timestep of its own, whereas this stub runs them once per Step,
            // after Update and the frame's coroutines, with fixedDeltaTime always equal to the
            // frame's deltaTime.
            Send("FixedUpdate");
            Rigidbody.Integrate(Time.fixedDeltaTime);
            Resume(Wait.FixedUpdate);
            Send("LateUpdate");
            Resume(Wait.EndOfFrame);

            while (PendingDestroys.Count > 0)
            {
                Object[] batch = PendingDestroys.ToArray();
                PendingDestroys.Clear();
                foreach (Object obj in batch)
                    Object.DestroyImmediate(obj);
            }
        }

        public static void Advance(float seconds, float deltaTime = 0.02f)
        {
            float end = Time.time + seconds;
            while (Time.time < end - deltaTime * 0.001f)
                Step(deltaTime);
        }

        // Start runs once, before the behaviour's first Update; a Start may add more behaviours.
        private static void StartAll()
        {
            bool any = true;
            while (any)
            {
                any = false;
                foreach (MonoBehaviour b in Behaviours())
                {
                    if (b.Started || !b.isActiveAndEnabled) continue;
                    b.Started = true;
                    any = true;
                    b.SendMessageNow("Start");
                }
            }
        }

        private static void Send(string message)
        {
            foreach (MonoBehaviour b in Behaviours())
                if (b.Started && b.isActiveAndEnabled) b.SendMessageNow(message);
        }

        // A snapshot, so behaviours added or destroyed during the pass do not upset it.
        private static List<MonoBehaviour> Behaviours()
        {
            List<MonoBehaviour> list = new List<MonoBehaviour>();
            foreach (GameObject go in GameObject.ActiveObjects())
                foreach (Component c in go.Components)
                    if (c is MonoBehaviour b) list.Add(b);
            return list;
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine c = new Coroutine { Owner = owner, Routine = routine };
            Routines.Add(c);
            // The routine runs at once up to its first yield, as in Unity.
            MoveNext(c);
            return c;
        }

        internal static void Stop(Coroutine c)
        {
            if (c == null || c.Done) return;
            c.Done = true;
            Routines.Remove(c);
            if (c.Child != null) Stop(c.Child);
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine c in Routines.ToArray())
                if (c.Owner == (object)owner) Stop(c);
        }

        private static void Resume(Wait phase)
        {
            foreach (Coroutine c in Routines.ToArray())
            {
                if (c.Done || c.Child != null) continue;
                // A routine that yielded null this frame goes on next frame.
                bool due = phase == Wait.Frame
                    ? c.Since < Time.frameCount && (c.Waiting == Wait.Frame || c.Waiting == Wait.RealTime && Time.realtimeSinceStartup >= c.Until)
                    : c.Waiting == phase;
                if (due) MoveNext(c);
            }
        }

        private static void MoveNext(Coroutine c)
        {
            if (c.Done) return;
            bool more;
            try
            {
                more = c.Routine.MoveNext();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                more = false;
            }
            if (c.Done) return;
            if (!more)
            {
                Finish(c);
                return;
            }

            object current = c.Routine.Current;
            c.Waiting = Wait.Frame;
            c.Since = Time.frameCount;
            switch (current)
            {
                case WaitForSecondsRealtime w:
                    c.Waiting = Wait.RealTime;
                    c.Until = Time.realtimeSinceStartup + w.Seconds;
                    break;
                case WaitForFixedUpdate _:
                    c.Waiting = Wait.FixedUpdate;
                    break;
                case WaitForEndOfFrame _:
                    c.Waiting = Wait.EndOfFrame;
                    break;
                case Coroutine nested:
                    WaitFor(c, nested);
                    break;
                case IEnumerator inner:
                    WaitFor(c, Start(c.Owner, inner));
                    break;
            }
        }

        // The parent goes on as soon as the nested routine ends.
        private static void WaitFor(Coroutine parent, Coroutine child)
        {
            if (child.Done) return;
            parent.Child = child;
            child.Parent = parent;
        }

        private static void Finish(Coroutine c)
        {
            c.Done = true;
            Routines.Remove(c);
            Coroutine parent = c.Parent;
            if (parent != null && parent.Child == c)
            {
                parent.Child = null;
                MoveNext(parent);
            }
        }

        internal enum Wait
        {
            Frame,
            RealTime,
            FixedUpdate,
            EndOfFrame
        }
    }

    // Stand-in for UnityEngine's Coroutine: the handle StartCoroutine returns; yielding it waits for it.
    public sealed class Coroutine
    {
        internal MonoBehaviour Owner;
        internal IEnumerator Routine;
        internal EngineLoop.Wait Waiting;
        internal float Until;
        internal int Since;
        internal bool Done;
        internal Coroutine Child;
        internal Coroutine Parent;
    }
}
