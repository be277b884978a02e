// Stand-in-only entry point that runs the stand-in Unity engine's frames (no Unity counterpart): object registry, life cycle, destroy queue.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public static class EngineLoop
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Object> assets = new List<Object>();
        static readonly List<(Object obj, float due)> destroyQueue = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        // Exceptions thrown by life-cycle methods; the engine logs them and goes on, as Unity does.
        public static readonly List<Exception> Errors = new List<Exception>();

        public static void Reset(string dataDir = null)
        {
            foreach (GameObject go in objects.ToArray()) if (go.transform.parent == null) DestroyNow(go);
            objects.Clear();
            assets.Clear();
            destroyQueue.Clear();
            Errors.Clear();
            Time.deltaTime = Time.unscaledDeltaTime = Time.time = Time.unscaledTime = Time.realtimeSinceStartup = 0f;
            Time.frameCount = 0;
            Time.timeScale = 1f;
            Keyboard.current = new Keyboard();
            Mouse.current = new Mouse();
            SceneManagement.SceneManager.Reset();
            if (dataDir != null) Application.persistentDataPath = dataDir;
        }

        public static void Step(float deltaTime)
        {
            Time.unscaledDeltaTime = deltaTime;
            Time.deltaTime = deltaTime * Time.timeScale;
            Time.time += Time.deltaTime;
            Time.unscaledTime += deltaTime;
            Time.realtimeSinceStartup += deltaTime;
            Time.frameCount++;

            // No FixedUpdate pass runs here, whereas Unity calls FixedUpdate on its own fixed
            // timestep.
            foreach (MonoBehaviour mb in Behaviours())
                if (!mb.started && Runs(mb))
                {
                    mb.started = true;
                    Call(mb, "Start");
                }
            foreach (MonoBehaviour mb in Behaviours()) if (mb.started && Runs(mb)) Call(mb, "Update");
            foreach (MonoBehaviour mb in Behaviours()) if (mb.started && Runs(mb)) Call(mb, "LateUpdate");

            for (bool any = true; any;)
            {
                any = false;
                foreach (var (obj, due) in destroyQueue.ToArray())
                    if (due <= Time.time) { destroyQueue.Remove((obj, due)); DestroyNow(obj); any = true; }
            }
            Keyboard.current.EndFrame();
            Mouse.current.EndFrame();
        }

        static bool Runs(MonoBehaviour mb) => !mb.destroyed && mb.awoken && mb.enabled && mb.gameObject.activeInHierarchy;

        static List<MonoBehaviour> Behaviours()
        {
            var r = new List<MonoBehaviour>();
            foreach (GameObject go in objects.ToArray())
                foreach (Component c in go.components) if (c is MonoBehaviour mb) r.Add(mb);
            return r;
        }

        internal static object Call(Component c, string method)
        {
            Type type = c.GetType();
            if (!methods.TryGetValue((type, method), out MethodInfo m))
            {
                // Only parameterless methods are found and any return value is dropped, so a Start
                // that returns IEnumerator never runs its body, whereas Unity starts it as a
                // coroutine.
                for (Type t = type; t != null && t != typeof(Component) && m == null; t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[(type, method)] = m;
            }
            if (m == null) return null;
            try { return m.Invoke(c, null); }
            catch (TargetInvocationException e) { Report(e.InnerException ?? e); return null; }
        }

        internal static void Report(Exception e)
        {
            Errors.Add(e);
            // Goes to the console's error stream, not to Unity's log.
            Console.Error.WriteLine(e);
        }

        internal static void QueueDestroy(Object obj, float t) => destroyQueue.Add((obj, Time.time + t));

        internal static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            switch (o)
            {
                case GameObject go:
                    foreach (Transform child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                    bool active = go.activeInHierarchy;
                    Component[] comps = go.components.ToArray();
                    for (int i = comps.Length - 1; i > 0; i--) DestroyComponent(comps[i], active);
                    go.transform.DetachFromParent();
                    go.transform.destroyed = true;
                    go.destroyed = true;
                    objects.Remove(go);
                    break;
                case Transform:
                    break;
                case Component c:
                    DestroyComponent(c, c.gameObject.activeInHierarchy);
                    c.gameObject.components.Remove(c);
                    break;
                default:
                    o.destroyed = true;
                    assets.Remove(o);
                    break;
            }
        }

        static void DestroyComponent(Component c, bool active)
        {
            if (c.destroyed) return;
            if (c.awoken && active && c is Behaviour b && b.enabled) Call(c, "OnDisable");
            if (c.awoken) Call(c, "OnDestroy");
            c.destroyed = true;
        }

        internal static Object[] FindAll(Type type, bool includeInactive)
        {
            var r = new List<Object>();
            foreach (GameObject go in objects)
            {
                if (go.destroyed || !(includeInactive || go.activeInHierarchy)) continue;
                if (type.IsInstanceOfType(go)) r.Add(go);
                foreach (Component c in go.components) if (type.IsInstanceOfType(c)) r.Add(c);
            }
            foreach (Object a in assets) if (type.IsInstanceOfType(a)) r.Add(a);
            return r.ToArray();
        }

        internal static List<GameObject> Tree(GameObject root)
        {
            var r = new List<GameObject> { root };
            for (int i = 0; i < r.Count; i++) foreach (Transform c in r[i].transform.children) r.Add(c.gameObject);
            return r;
        }

        internal static List<(GameObject, bool)> ActiveStates(GameObject root) => Tree(root).ConvertAll(g => (g, g.activeInHierarchy));
    }
}
