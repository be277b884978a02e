// Stand-in for the Unity engine's core object model (UnityEngine: Object, GameObject, Component, MonoBehaviour, Transform, Time), written from the plug-in's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Only two members, and their numbers are not Unity's bit-flag values, so HideAndDontSave
    /// cannot be combined or tested with bitwise operators as it can in Unity.
    /// </summary>
    public enum HideFlags { None, HideAndDontSave }

    public class Object
    {
        static int nextId;
        int id = ++nextId;
        string m_name = "";
        internal bool destroyed, dontDestroyOnLoad;

        public string name
        {
            get => this is Component c && c.gameObject is not null ? c.gameObject.name : m_name;
            set { if (this is Component c && c.gameObject is not null) c.gameObject.name = value; else m_name = value ?? ""; }
        }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;
        public override int GetHashCode() => id;

        static bool Alive(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            if (a is null && b is null) return true;
            if (b is null) return !Alive(a);
            if (a is null) return !Alive(b);
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (obj is not null) EngineLoop.QueueDestroy(obj, t); }
        public static void DestroyImmediate(Object obj) { if (obj is not null) EngineLoop.DestroyNow(obj); }
        /// <summary>
        /// Marks the root of the hierarchy even when the target is a child, whereas Unity ignores a
        /// non-root target and logs a warning.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target is Component c ? c.gameObject : target as GameObject;
            if (go != null) go.transform.root.gameObject.dontDestroyOnLoad = true;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object => (T)Clone(original, parent, null, null, instantiateInWorldSpace);

        static Object Clone(Object original, Transform parent, Vector3? position, Quaternion? rotation, bool worldSpace = false)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            if (src == null)
            {
                // Other objects get a shallow member copy, and a copied ScriptableObject is not
                // added to EngineLoop.assets, so Resources.FindObjectsOfTypeAll misses it, unlike
                // in Unity.
                Object copy = (Object)original.MemberwiseClone();
                copy.id = ++nextId;
                copy.m_name = original.m_name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject root = CloneTree(src, map);
            root.name = src.name + "(Clone)";
            foreach (Object o in map.Values)
            {
                if (o is not Component c || c is Transform) continue;
                // Every instance field is copied, private and unserialized ones included, with
                // references into the cloned tree redirected to the copies; Unity copies only
                // serialized fields.
                for (Type t = c.GetType(); t != typeof(Component); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        f.SetValue(c, CopyValue(f.GetValue(c), map));
            }
            root.transform.SetParent(parent, worldSpace);
            if (position.HasValue) root.transform.position = position.Value;
            if (rotation.HasValue) root.transform.rotation = rotation.Value;
            root.activeSelf = src.activeSelf;
            root.RefreshActivation(new List<(GameObject, bool)>());
            return map[original];
        }

        static object CopyValue(object v, Dictionary<Object, Object> map)
        {
            if (v is Object o) return map.TryGetValue(o, out Object n) ? n : o;
            if (v is Array a)
            {
                var na = (Array)a.Clone();
                for (int i = 0; i < na.Length; i++) if (na.GetValue(i) is Object e && map.TryGetValue(e, out Object ne)) na.SetValue(ne, i);
                return na;
            }
            if (v is IList l && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(v.GetType());
                foreach (object e in l) nl.Add(e is Object eo && map.TryGetValue(eo, out Object ne) ? ne : e);
                return nl;
            }
            return v;
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name) { tag = src.tag, hideFlags = src.hideFlags };
            go.activeSelf = false;
            map[src] = go;
            Transform st = src.transform;
            if (st.GetType() != typeof(Transform)) go.AddComponent(st.GetType());
            go.transform.CopyLocal(st);
            map[st] = go.transform;
            foreach (Component c in src.components)
            {
                if (c is Transform) continue;
                var nc = (Component)c.MemberwiseClone();
                nc.id = ++nextId;
                nc.gameObject = go;
                if (nc is MonoBehaviour mb) mb.ResetLife();
                else if (nc is Behaviour b) b.awoken = false;
                go.components.Add(nc);
                map[c] = nc;
            }
            for (int i = 0; i < st.childCount; i++)
            {
                GameObject child = CloneTree(st.GetChild(i).gameObject, map);
                child.activeSelf = st.GetChild(i).gameObject.activeSelf;
                child.transform.SetParent(go.transform, false);
            }
            return go;
        }

        public static T FindObjectOfType<T>() where T : Object { T[] all = FindObjectsOfType<T>(); return all.Length > 0 ? all[0] : null; }
        public static Object FindObjectOfType(Type type) { Object[] all = FindObjectsOfType(type); return all.Length > 0 ? all[0] : null; }
        public static T[] FindObjectsOfType<T>() where T : Object => Array.ConvertAll(FindObjectsOfType(typeof(T)), o => (T)o);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Array.ConvertAll(EngineLoop.FindAll(typeof(T), includeInactive), o => (T)o);
        public static Object[] FindObjectsOfType(Type type) => EngineLoop.FindAll(type, false);
    }

    public class Component : Object
    {
        internal bool awoken;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        bool m_enabled = true;
        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (awoken && !destroyed && gameObject.activeInHierarchy) EngineLoop.Call(this, value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        internal void ResetLife() { awoken = false; started = false; }
    }

    public static class Time
    {
        /// <summary>
        /// Step sets this to the raw frame time times timeScale, with no maximumDeltaTime cap as
        /// Unity applies.
        /// </summary>
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        /// <summary>
        /// Advances by each Step's deltaTime rather than by wall-clock time as in Unity.
        /// </summary>
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;
    }

    public static class Application
    {
        /// <summary>
        /// Settable and defaulting to a temp folder here; Unity's is read-only.
        /// </summary>
        public static string persistentDataPath { get; set; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "unity-persistent");
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> builtin = new Dictionary<string, Object>();
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Array.ConvertAll(EngineLoop.FindAll(typeof(T), true), o => (T)o);
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (!builtin.TryGetValue(typeof(T).Name + "/" + path, out Object o) || o == null)
            {
                // Any path gets a new empty instance, cached per type and path, whereas Unity
                // returns a real built-in asset and nothing for an unknown path.
                o = (Object)Activator.CreateInstance(typeof(T), true);
                o.name = System.IO.Path.GetFileNameWithoutExtension(path);
                builtin[typeof(T).Name + "/" + path] = o;
            }
            return (T)o;
        }
    }

    public class ScriptableObject : Object
    {
        public ScriptableObject() { EngineLoop.assets.Add(this); }
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public string name { get; internal set; }
        public bool isLoaded => name != null;
        public bool IsValid() => name != null;
    }

    public static class SceneManager
    {
        static Scene active = new Scene { name = "" };
        public static event Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() => active;

        public static void LoadScene(string sceneName)
        {
            // Destroys the old roots and raises sceneLoaded at once, whereas Unity completes a
            // LoadScene on the next frame.
            foreach (GameObject go in EngineLoop.objects.ToArray())
                if (!go.destroyed && go.transform.parent == null && !go.dontDestroyOnLoad && go.hideFlags != HideFlags.HideAndDontSave)
                    EngineLoop.DestroyNow(go);
            active = new Scene { name = sceneName };
            sceneLoaded?.Invoke(active, LoadSceneMode.Single);
        }

        internal static void Reset() { active = new Scene { name = "" }; sceneLoaded = null; }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() { foreach (UnityAction a in listeners.ToArray()) a(); }
    }

    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> a in listeners.ToArray()) a(arg0); }
    }
}
