// Stand-in for Unity's object model (UnityEngine.CoreModule): Object with the destroyed-equals-null
// rule, GameObject, Component, Behaviour, MonoBehaviour, Transform, Resources and the host's frame
// loop (HostLoop), which calls Awake, Start, Update, LateUpdate and OnDestroy the way the engine
// does. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Models Unity's object lifecycle for a frame loop the host drives: objects register as live,
    /// each GameObject keeps its Transform first in its component list, Instantiate copies a tree
    /// and wakes it, and HostLoop sends Awake, OnEnable, Start, Update, LateUpdate and OnDestroy by
    /// reflection. OnDisable is never sent, and turning enabled back on or calling SetActive(true)
    /// on an already woken behaviour sends no OnEnable, unlike Unity.
    /// </summary>
    public class Object
    {
        internal static readonly HashSet<Object> Live = new HashSet<Object>();
        internal bool destroyed;
        string ownName;

        public Object() { Live.Add(this); }

        public virtual string name { get { return ownName; } set { ownName = value; } }

        static bool Gone(Object o) => (object)o == null || o.destroyed;
        public static implicit operator bool(Object o) => !Gone(o);
        public static bool operator ==(Object a, Object b) => Gone(a) ? Gone(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : o == null && Gone(this);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name + " (" + GetType().Name + ")";

        internal Object ShallowCopy()
        {
            // MemberwiseClone copies every field, private and non-serialized ones included, and
            // Remap later repoints only fields typed as Object, so lists and arrays stay shared
            // with the original; Unity clones only serialized fields and also repoints references
            // held inside serialized arrays and lists.
            var copy = (Object)MemberwiseClone();
            copy.destroyed = false;
            Live.Add(copy);
            return copy;
        }

        // Takes effect at the end of the frame, as in Unity.
        public static void Destroy(Object obj) { if (obj) HostLoop.Doomed.Add(obj); }

        public static void DestroyImmediate(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) c.Detach();
            else obj.MarkDestroyed();
        }

        internal void MarkDestroyed() { destroyed = true; Live.Remove(this); }

        public static void DontDestroyOnLoad(Object target)
        {
            // This sets the flag on any object, root or child, while Unity applies
            // DontDestroyOnLoad only to a root GameObject and warns otherwise.
            if (target is GameObject go) go.persistent = true;
            else if (target is Component c) c.gameObject.persistent = true;
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        // Copies the object with all its children and components; references into the copied
        // tree are pointed at the copies, others are shared.
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null) return (T)original.ShallowCopy();
            var map = new Dictionary<Object, Object>();
            GameObject copy = source.CopyTree(map);
            foreach (var pair in map)
                if (pair.Value is Component component) Remap(component, map);
            copy.transform.SetParent(parent, worldPositionStays);
            copy.name = source.name + "(Clone)";
            copy.WakeTree();
            return original is GameObject ? (T)(Object)copy : (T)map[original];
        }

        static void Remap(Component component, Dictionary<Object, Object> map)
        {
            for (Type t = component.GetType(); t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (f.GetValue(component) is Object value && map.TryGetValue(value, out Object mapped))
                        f.SetValue(component, mapped);
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        // Components on active objects only, like Unity.
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in GameObject.All.ToArray())
            {
                if (!go || !go.activeInHierarchy) continue;
                if (go is T self) found.Add(self);
                foreach (Component c in go.components) if (c is T t && c) found.Add(t);
            }
            return found.ToArray();
        }
    }

    public static class Resources
    {
        static Font arial;
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().Where(o => o).ToArray();
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            // The path is ignored: every call for a Font returns one shared Font named Arial, and
            // any other type gives null, while Unity looks the built-in resource up by its path
            // and type.
            if (typeof(T) == typeof(Font)) return (T)(Object)(arial ? arial : arial = new Font { name = "Arial" });
            return null;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool persistent;
        bool active = true;
        public int layer;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            All.Add(this);
            var t = new Transform();
            t.owner = this;
            components.Add(t);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            if (activeInHierarchy) WakeTree();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.owner = this;
            components.Add(c);
            foreach (var required in c.Required()) if (GetComponent(required) == null) AddComponent(required);
            if (activeInHierarchy) c.Wake();
            return c;
        }

        public Component GetComponent(Type type) => components.FirstOrDefault(c => c && type.IsInstanceOfType(c));
        public T GetComponent<T>() => (T)(object)components.FirstOrDefault(c => c is T && c);
        public T[] GetComponents<T>() => components.Where(c => c is T && c).Cast<T>().ToArray();

        internal void WakeTree()
        {
            if (!activeInHierarchy) return;
            foreach (var c in components.ToArray()) c.Wake();
            foreach (var child in transform.children.ToArray()) child.gameObject.WakeTree();
        }

        internal GameObject CopyTree(Dictionary<Object, Object> map)
        {
            var copy = new GameObject(name) { layer = layer, active = active };
            map[this] = copy;
            map[transform] = copy.transform;
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            foreach (var c in components)
            {
                if (c is Transform || !c) continue;
                var cc = (Component)c.ShallowCopy();
                cc.owner = copy;
                cc.ResetLifecycle();
                copy.components.Add(cc);
                map[c] = cc;
            }
            foreach (var child in transform.children)
                child.gameObject.CopyTree(map).transform.SetParent(copy.transform, false);
            return copy;
        }

        internal void DestroyTree()
        {
            if (destroyed) return;
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyTree();
            foreach (var c in components.ToArray()) if (!(c is Transform)) c.Detach();
            transform.SetParent(null, false);
            transform.MarkDestroyed();
            MarkDestroyed();
            All.Remove(this);
        }
    }

    public class Component : Object
    {
        internal GameObject owner;
        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public override string name { get { return owner.name; } set { owner.name = value; } }
        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public T[] GetComponents<T>() => owner.GetComponents<T>();

        internal virtual IEnumerable<Type> Required() => Type.EmptyTypes;
        internal virtual void Wake() { }
        internal virtual void ResetLifecycle() { }

        internal void Detach()
        {
            if (destroyed) return;
            // Only behaviours that got Awake receive OnDestroy, as in Unity, but Unity sends
            // OnDisable first to an enabled behaviour on an active object, and this stub does not.
            if (this is MonoBehaviour mb && mb.awoken) HostLoop.Send(this, "OnDestroy");
            owner.components.Remove(this);
            MarkDestroyed();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        internal override void Wake()
        {
            if (awoken) return;
            awoken = true;
            HostLoop.Send(this, "Awake");
            if (enabled) HostLoop.Send(this, "OnEnable");
        }
        internal override void ResetLifecycle() { awoken = started = false; }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get { return parentTransform; } set { SetParent(value, true); } }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public Transform root => parentTransform ? parentTransform.root : this;

        public void SetParent(Transform newParent) => SetParent(newParent, true);
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 world = position; Quaternion worldRotation = rotation; Vector3 lossy = lossyScale;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (!worldPositionStays) return;
            position = world;
            rotation = worldRotation;
            Vector3 scale = newParent ? newParent.lossyScale : Vector3.one;
            localScale = new Vector3(lossy.x / scale.x, lossy.y / scale.y, lossy.z / scale.z);
        }

        public Vector3 position
        {
            get { return parentTransform ? parentTransform.TransformPoint(localPosition) : localPosition; }
            set { localPosition = parentTransform ? parentTransform.InverseTransformPoint(value) : value; }
        }
        public Quaternion rotation
        {
            get { return parentTransform ? parentTransform.rotation * localRotation : localRotation; }
            set { localRotation = parentTransform ? Quaternion.Inverse(parentTransform.rotation) * value : value; }
        }
        public Vector3 lossyScale => parentTransform ? Vector3.Scale(parentTransform.lossyScale, localScale) : localScale;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 q = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parentTransform ? parentTransform.TransformPoint(q) : q;
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 q = parentTransform ? parentTransform.InverseTransformPoint(p) : p;
            q = Quaternion.Inverse(localRotation) * (q - localPosition);
            return new Vector3(q.x / localScale.x, q.y / localScale.y, q.z / localScale.z);
        }

        // Direct children only, by exact name.
        public Transform Find(string n) => children.FirstOrDefault(c => c && c.gameObject.name == n);
    }

    /// <summary>
    /// What the engine does each frame, called by the host: Start for new behaviours, then Update
    /// and LateUpdate on every enabled behaviour of an active object, then the deferred destroys,
    /// then the input edges and time move on. An exception in a behaviour is logged and the frame
    /// goes on, as in Unity.
    /// </summary>
    public static class HostLoop
    {
        internal static readonly List<Object> Doomed = new List<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        /// <summary>Exceptions the behaviours threw, as Unity's console would show them.</summary>
        public static readonly List<Exception> Errors = new List<Exception>();

        public static void RunFrame(float seconds = 1f / 60f)
        {
            Time.Advance(seconds);
            var behaviours = Running();
            foreach (var b in behaviours)
                if (!b.started && Alive(b)) { b.started = true; Send(b, "Start"); }
            foreach (var b in Running()) if (Alive(b)) Send(b, "Update");
            foreach (var b in Running()) if (Alive(b)) Send(b, "LateUpdate");
            FlushDestroyed();
            Input.EndFrame();
        }

        public static void FlushDestroyed()
        {
            var doomed = Doomed.ToArray();
            Doomed.Clear();
            foreach (var o in doomed) Object.DestroyImmediate(o);
        }

        static bool Alive(MonoBehaviour b) => b && b.enabled && b.gameObject.activeInHierarchy;

        static List<MonoBehaviour> Running()
        {
            var list = new List<MonoBehaviour>();
            foreach (var go in GameObject.All.ToArray())
                if (go && go.activeInHierarchy)
                    foreach (var c in go.components.ToArray())
                        if (c is MonoBehaviour mb && mb.awoken && mb.enabled) list.Add(mb);
            return list;
        }

        internal static void Send(Component target, string message)
        {
            var key = (target.GetType(), message);
            if (!messages.TryGetValue(key, out MethodInfo method))
            {
                for (Type t = target.GetType(); method == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                messages[key] = method;
            }
            if (method == null) return;
            try { method.Invoke(target, null); }
            catch (TargetInvocationException e)
            {
                Errors.Add(e.InnerException);
                Console.WriteLine("[Exception] " + e.InnerException);
            }
        }
    }
}
