// Stand-in for Unity's script lifecycle and coroutines (UnityEngine: Coroutine, YieldInstruction,
// WaitForSeconds): a plain replacement so the plugin runs here. The message methods (Awake, OnEnable,
// Start, FixedUpdate, Update, LateUpdate, OnGUI, OnDisable, OnDestroy) are found by name, private or not,
// and called in [DefaultExecutionOrder] order, then creation order; StandIn.Frame drives the phases.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    // A running routine: a stack of enumerators, so a yielded IEnumerator runs nested inside it.
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new();
        internal bool done;
        int yieldedFrame;
        double wakeTime;
        Coroutine waitingFor;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        // `yield return null` (or any other value) waits for the next frame, WaitForSeconds for game time,
        // a Coroutine for that routine's end.
        internal bool Ready => waitingFor is not null ? waitingFor.done : Time.frameCount > yieldedFrame && Time.timeValue >= wakeTime;

        // Runs the routine up to its next wait.
        internal void Step()
        {
            while (!done)
            {
                IEnumerator top = stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Finish();
                    return;
                }
                if (!more)
                {
                    stack.Pop();
                    if (stack.Count == 0) Finish();
                    continue;
                }
                yieldedFrame = Time.frameCount;
                wakeTime = 0;
                waitingFor = null;
                switch (top.Current)
                {
                    case IEnumerator nested:
                        stack.Push(nested);
                        continue;
                    case Coroutine other:
                        if (other.done) continue;
                        waitingFor = other;
                        return;
                    case WaitForSeconds wait:
                        wakeTime = Time.timeValue + wait.seconds;
                        return;
                    default:
                        return;
                }
            }
        }

        internal void Finish()
        {
            done = true;
            owner.coroutines.Remove(this);
        }
    }

    internal static class Lifecycle
    {
        sealed class Messages
        {
            public MethodInfo Awake, OnEnable, OnDisable, OnDestroy, Start, FixedUpdate, Update, LateUpdate, OnGUI;
            public int Order;
        }

        static readonly Dictionary<Type, Messages> messages = new();
        static long lastSequence;

        // Live MonoBehaviours sorted by execution order, then creation.
        static readonly List<MonoBehaviour> behaviours = new();
        internal static readonly List<Coroutine> Coroutines = new();
        static readonly List<Object> destroyQueue = new();

        static Messages For(Type type)
        {
            if (messages.TryGetValue(type, out Messages m)) return m;
            m = new Messages { Order = type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0 };
            foreach (FieldInfo field in typeof(Messages).GetFields().Where(f => f.FieldType == typeof(MethodInfo)))
                field.SetValue(m, Find(type, field.Name));
            return messages[type] = m;
        }

        // The most derived parameterless instance method of that name, private ones included.
        static MethodInfo Find(Type type, string name)
        {
            for (Type t = type; t is not null && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
            {
                MethodInfo method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method is not null) return method;
            }
            return null;
        }

        // An exception from a message is logged and the loop goes on.
        static object Call(Component c, MethodInfo method)
        {
            if (method is null) return null;
            try
            {
                return method.Invoke(c, BindingFlags.DoNotWrapExceptions, null, null, null);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return null;
            }
        }

        internal static void Register(Component c)
        {
            c.sequence = ++lastSequence;
            if (c is not MonoBehaviour b) return;
            int order = For(b.GetType()).Order;
            int index = behaviours.Count;
            while (index > 0 && For(behaviours[index - 1].GetType()).Order > order) index--;
            behaviours.Insert(index, b);
        }

        // Awake on the first activation, then OnEnable when enabled.
        internal static void Activate(Component c)
        {
            if (!Object.Alive(c)) return;
            Messages m = For(c.GetType());
            if (!c.awoken)
            {
                c.awoken = true;
                Call(c, m.Awake);
            }
            if (Object.Alive(c) && !c.enabledCalled && c.LifecycleEnabled && c.gameObject.activeInHierarchy)
            {
                c.enabledCalled = true;
                Call(c, m.OnEnable);
            }
        }

        internal static void Disable(Component c)
        {
            if (!c.enabledCalled) return;
            c.enabledCalled = false;
            Call(c, For(c.GetType()).OnDisable);
        }

        // Each object of the tree that is active, parents first.
        internal static void ActivateTree(GameObject go)
        {
            if (!go.activeSelfField || go.destroyed) return;
            foreach (Component c in go.components.ToArray())
            {
                if (!go.activeInHierarchy) return;
                Activate(c);
            }
            foreach (Transform child in go.transform.children.ToArray()) ActivateTree(child.gameObject);
        }

        // OnDisable for everything enabled in the tree; a deactivated object's coroutines stop.
        internal static void DeactivateTree(GameObject go)
        {
            foreach (Component c in go.components.ToArray())
            {
                Disable(c);
                if (c is MonoBehaviour b) StopCoroutines(b);
            }
            foreach (Transform child in go.transform.children.ToArray()) DeactivateTree(child.gameObject);
        }

        static void StopCoroutines(MonoBehaviour b)
        {
            foreach (Coroutine routine in b.coroutines.ToArray()) routine.Finish();
        }

        internal static void QueueDestroy(Object obj)
        {
            if (obj is null || obj.destroyed || destroyQueue.Contains(obj)) return;
            destroyQueue.Add(obj);
        }

        internal static void DestroyQueued()
        {
            while (destroyQueue.Count > 0)
            {
                Object[] batch = destroyQueue.ToArray();
                destroyQueue.Clear();
                foreach (Object obj in batch) DestroyNow(obj);
            }
            Object.Live.RemoveAll(o => o.destroyed);
        }

        static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    DeactivateTree(go);
                    CallOnDestroy(go);
                    go.transform.parentTransform?.children.Remove(go.transform);
                    MarkDestroyed(go);
                    break;
                case Transform:
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    break;
                case Component c:
                    Disable(c);
                    if (c is MonoBehaviour b) StopCoroutines(b);
                    if (c.awoken) Call(c, For(c.GetType()).OnDestroy);
                    c.gameObject.components.Remove(c);
                    Forget(c);
                    break;
                default:
                    obj.destroyed = true;
                    break;
            }
        }

        static void CallOnDestroy(GameObject go)
        {
            foreach (Component c in go.components.ToArray())
                if (c.awoken && !c.destroyed) Call(c, For(c.GetType()).OnDestroy);
            foreach (Transform child in go.transform.children.ToArray()) CallOnDestroy(child.gameObject);
        }

        static void MarkDestroyed(GameObject go)
        {
            foreach (Component c in go.components) Forget(c);
            foreach (Transform child in go.transform.children) MarkDestroyed(child.gameObject);
            go.destroyed = true;
        }

        static void Forget(Component c)
        {
            c.destroyed = true;
            if (c is MonoBehaviour b)
            {
                StopCoroutines(b);
                behaviours.Remove(b);
            }
        }

        // Start, before a behaviour's first FixedUpdate or Update; an IEnumerator Start runs as a coroutine.
        internal static void RunStarts()
        {
            foreach (MonoBehaviour b in behaviours.ToArray())
            {
                if (b.started || b.destroyed || !b.isActiveAndEnabled) continue;
                b.started = true;
                if (Call(b, For(b.GetType()).Start) is IEnumerator routine) b.StartCoroutine(routine);
            }
        }

        static void Phase(Func<Messages, MethodInfo> select)
        {
            foreach (MonoBehaviour b in behaviours.ToArray())
            {
                if (!b.started || b.destroyed || !b.isActiveAndEnabled) continue;
                Call(b, select(For(b.GetType())));
            }
        }

        internal static void FixedUpdate() => Phase(m => m.FixedUpdate);
        internal static void Update() => Phase(m => m.Update);
        internal static void LateUpdate() => Phase(m => m.LateUpdate);
        internal static void OnGUI() => Phase(m => m.OnGUI);

        // Resumes each routine whose wait is over; routines of destroyed or inactive owners have ended.
        internal static void ResumeCoroutines()
        {
            foreach (Coroutine routine in Coroutines.ToArray())
                if (!routine.done && routine.Ready) routine.Step();
            Coroutines.RemoveAll(r => r.done);
        }

        // Unloads the scene: OnDisable and OnDestroy for every hierarchy not kept by DontDestroyOnLoad, which
        // then is gone. Assets (objects that are not GameObjects or components) stay loaded.
        internal static void Clear()
        {
            destroyQueue.Clear();
            foreach (GameObject go in Object.Live.OfType<GameObject>().Where(g => !g.destroyed && !g.kept && g.transform.parentTransform is null).ToArray())
                DestroyNow(go);
            Object.Live.RemoveAll(o => o.destroyed);
            Coroutines.RemoveAll(r => r.done);
        }
    }
}
