// Stand-in for the Unity engine's scene graph (UnityEngine: GameObject, Transform), written from the plug-in's calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfField = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            this.components.Add(transform);
            EngineLoop.objects.Add(this);
            foreach (Type t in components) AddComponent(t);
        }

        public Transform transform { get; internal set; }
        public GameObject gameObject => this;
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// Always the active scene, so an object kept by DontDestroyOnLoad reports the loaded
        /// scene, whereas Unity moves it to a separate DontDestroyOnLoad scene.
        /// </summary>
        public SceneManagement.Scene scene => SceneManagement.SceneManager.GetActiveScene();

        public bool activeSelf { get => activeSelfField; internal set => activeSelfField = value; }
        public bool activeInHierarchy => activeSelfField && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelfField == value) return;
            var before = EngineLoop.ActiveStates(this);
            activeSelfField = value;
            RefreshActivation(before);
        }

        internal void RefreshActivation(List<(GameObject go, bool was)> before)
        {
            if (before.Count == 0) foreach (GameObject g in EngineLoop.Tree(this)) before.Add((g, false));
            foreach ((GameObject g, bool was) in before)
            {
                bool now = g.activeInHierarchy;
                if (now == was) continue;
                foreach (Component c in g.components.ToArray())
                {
                    if (c.destroyed) continue;
                    if (now)
                    {
                        if (!c.awoken) { c.awoken = true; EngineLoop.Call(c, "Awake"); }
                        if (c is Behaviour b && b.enabled && g.activeInHierarchy) EngineLoop.Call(c, "OnEnable");
                    }
                    else if (c.awoken && c is Behaviour b && b.enabled) EngineLoop.Call(c, "OnDisable");
                }
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (transform.GetType() == componentType) return transform;
                var nt = (Transform)Activator.CreateInstance(componentType, true);
                nt.gameObject = this;
                nt.ReplaceWith(transform);
                transform.destroyed = true;
                components[0] = nt;
                transform = nt;
                return nt;
            }
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.gameObject = this;
            components.Add(c);
            if (activeInHierarchy)
            {
                c.awoken = true;
                EngineLoop.Call(c, "Awake");
                if (c is Behaviour b && b.enabled && !c.destroyed && activeInHierarchy) EngineLoop.Call(c, "OnEnable");
            }
            return c;
        }

        public T GetComponent<T>() { foreach (Component c in components) if (c is T t) return t; return default; }
        public Component GetComponent(Type type) { foreach (Component c in components) if (type.IsInstanceOfType(c)) return c; return null; }
        public T[] GetComponents<T>() { var r = new List<T>(); foreach (Component c in components) if (c is T t) r.Add(t); return r.ToArray(); }
        /// <summary>
        /// Tree walks breadth-first, so when several objects in a hierarchy match, the one returned
        /// can differ from the one Unity's depth-first search picks.
        /// </summary>
        public T GetComponentInChildren<T>(bool includeInactive = false) { T[] all = GetComponentsInChildren<T>(includeInactive); return all.Length > 0 ? all[0] : default; }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var r = new List<T>();
            foreach (GameObject g in EngineLoop.Tree(this))
                if (includeInactive || g.activeInHierarchy) r.AddRange(g.GetComponents<T>());
            return r.ToArray();
        }
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent) { T c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }

        public static GameObject Find(string name)
        {
            // Matches the name exactly, so a slash-separated path, which Unity accepts, finds
            // nothing here.
            foreach (GameObject go in EngineLoop.objects) if (!go.destroyed && go.name == name && go.activeInHierarchy) return go;
            return null;
        }
    }

    public class Transform : Component
    {
        Vector3 m_localPosition;
        Quaternion m_localRotation = Quaternion.identity;
        Vector3 m_localScale = Vector3.one;
        Transform m_parent;
        internal readonly List<Transform> children = new List<Transform>();

        protected internal Transform() { }

        internal void CopyLocal(Transform o) { m_localPosition = o.m_localPosition; m_localRotation = o.m_localRotation; m_localScale = o.m_localScale; }
        internal void ReplaceWith(Transform old)
        {
            CopyLocal(old);
            m_parent = old.m_parent;
            if (m_parent != null) m_parent.children[m_parent.children.IndexOf(old)] = this;
            children.AddRange(old.children);
            foreach (Transform c in children) c.m_parent = this;
            old.children.Clear();
        }

        public Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }
        public Quaternion localRotation { get => m_localRotation; set => m_localRotation = value; }
        public Vector3 localScale { get => m_localScale; set => m_localScale = value; }

        public Vector3 position
        {
            get => m_parent == null ? m_localPosition : m_parent.TransformPoint(m_localPosition);
            set => m_localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation;
            set => m_localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        /// <summary>
        /// Multiplies local scales axis by axis and ignores rotation, so a rotated parent with
        /// non-uniform scale gives a different value than Unity.
        /// </summary>
        public Vector3 lossyScale => m_parent == null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale);

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = m_localPosition + m_localRotation * Vector3.Scale(m_localScale, p);
            return m_parent == null ? local : m_parent.TransformPoint(local);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (m_parent != null) p = m_parent.InverseTransformPoint(p);
            Vector3 v = Quaternion.Inverse(m_localRotation) * (p - m_localPosition);
            return new Vector3(Div(v.x, m_localScale.x), Div(v.y, m_localScale.y), Div(v.z, m_localScale.z));
        }
        static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public void Rotate(Vector3 eulers) => m_localRotation = m_localRotation * Quaternion.Euler(eulers);
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));

        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public Transform root { get { Transform t = this; while (t.m_parent != null) t = t.m_parent; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == this || (p is not null && p.destroyed)) return;
            if (p == m_parent) return;
            var before = EngineLoop.ActiveStates(gameObject);
            Vector3 wp = position; Quaternion wr = rotation; Vector3 ws = lossyScale;
            m_parent?.children.Remove(this);
            m_parent = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                Vector3 ps = p == null ? Vector3.one : p.lossyScale;
                m_localScale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
            }
            gameObject.RefreshActivation(before);
        }

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in t.children) if (c.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        /// <summary>
        /// A root always reports 0 and SetSiblingIndex on a root does nothing, whereas Unity orders
        /// root objects within their scene.
        /// </summary>
        public int GetSiblingIndex() => m_parent == null ? 0 : m_parent.children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            if (m_parent == null) return;
            m_parent.children.Remove(this);
            m_parent.children.Insert(Math.Clamp(index, 0, m_parent.children.Count), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        internal void DetachFromParent() { m_parent?.children.Remove(this); m_parent = null; }
    }
}
