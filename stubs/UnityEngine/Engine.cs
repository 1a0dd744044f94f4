// Stand-in for the Unity engine (UnityEngine): game objects with components and a transform tree,
// Awake/Start/Update, Instantiate and Destroy, and the frame loop that the host runs (Engine.Frame).
// It is not the engine: no scenes, rendering or physics.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        string objectName = "";
        internal bool destroyed;

        public virtual string name { get { return objectName; } set { objectName = value; } }

        public static GameObject Instantiate(GameObject original) { return Instantiate(original, null); }

        /// Clones the object with its children and components. Public fields are copied; [Serializable]
        /// plain classes are deep-copied, references to engine objects inside the clone point at the
        /// clone's own, other engine objects are kept.
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            // Only public fields are copied here, while Unity also copies private [SerializeField]
            // fields; values of types Unity does not serialize are shared with the original here,
            // where Unity gives the clone their initial value.
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject clone = CloneTree(original, map);
            foreach (var pair in map)
            {
                if (pair.Key is Component c) CopyFields(c, pair.Value, c.GetType(), map);
            }
            foreach (var pair in map)
            {
                if (pair.Key is GameObject o) ((GameObject)pair.Value).active = o.active;
            }
            clone.name = original.name + "(Clone)";
            if (parent != null) clone.transform.SetParent(parent, false);
            if (clone.activeInHierarchy) clone.Wake();
            return clone;
        }

        static GameObject CloneTree(GameObject o, Dictionary<object, object> map)
        {
            var go = new GameObject(o.name, o.transform is RectTransform ? typeof(RectTransform) : typeof(Transform));
            go.active = false; // nothing wakes before its fields are copied
            map[o] = go;
            map[o.transform] = go.transform;
            foreach (Component c in o.components)
            {
                if (c is Transform) continue;
                map[c] = go.Attach((Component)Activator.CreateInstance(c.GetType()));
            }
            foreach (Transform child in o.transform.children)
            {
                CloneTree(child.gameObject, map).transform.SetParent(go.transform, false);
            }
            return go;
        }

        static void CopyFields(object from, object to, Type type, Dictionary<object, object> map)
        {
            for (Type t = type; t != null && t != typeof(Component) && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsPublic && !f.IsNotSerialized && !f.IsInitOnly)
                        f.SetValue(to, CopyValue(f.GetValue(from), map));
                }
            }
        }

        static object CopyValue(object v, Dictionary<object, object> map)
        {
            if (v == null || v is string) return v;
            if (v is Object) return map.TryGetValue(v, out object mapped) ? mapped : v;
            Type t = v.GetType();
            if (v is Array a)
            {
                Array copy = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) copy.SetValue(CopyValue(a.GetValue(i), map), i);
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(t);
                foreach (object item in (IList)v) list.Add(CopyValue(item, map));
                return list;
            }
            if (t.IsValueType || (t.Attributes & TypeAttributes.Serializable) == 0) return v;
            object obj = Activator.CreateInstance(t);
            CopyFields(v, obj, t, map);
            return obj;
        }

        /// <summary>
        /// Takes effect at once, where Unity defers it to the end of the frame; a Transform is
        /// silently skipped, where Unity logs an error. With no overloaded ==, a destroyed object
        /// here still compares unequal to null, unlike Unity.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
            {
                go.MarkDestroyed();
                go.transform.SetParent(null, false);
            }
            else if (obj is Component c && !(c is Transform))
            {
                c.gameObject.components.Remove(c);
                c.destroyed = true;
            }
        }

        /// <summary>
        /// Does nothing, since there are no scenes; Unity moves the object into its
        /// DontDestroyOnLoad scene.
        /// </summary>
        public static void DontDestroyOnLoad(Object obj) { }

        /// The live components of that type on active objects.
        public static T[] FindObjectsOfType<T>()
        {
            return Engine.Live.Where(c => !c.destroyed && c.gameObject.activeInHierarchy).OfType<T>().ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;

        public Transform transform { get; private set; }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = (Transform)Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (Type t in components)
            {
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
            }
        }

        internal Component Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            return c;
        }

        public bool activeSelf { get { return active; } }

        public bool activeInHierarchy
        {
            get { return active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value)
        {
            active = value;
            if (activeInHierarchy) Wake();
        }

        internal void Wake()
        {
            foreach (Component c in components.ToArray()) c.Wake();
            foreach (Transform child in transform.children.ToArray())
            {
                if (child.gameObject.active) child.gameObject.Wake();
            }
        }

        internal void MarkDestroyed()
        {
            destroyed = true;
            foreach (Component c in components) c.destroyed = true;
            foreach (Transform child in transform.children) child.gameObject.MarkDestroyed();
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            Component c = Attach((Component)Activator.CreateInstance(type));
            if (activeInHierarchy) c.Wake();
            return c;
        }

        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }

        public T[] GetComponents<T>() { return components.OfType<T>().ToArray(); }

        /// <summary>
        /// Inactive children are searched too, unlike Unity's default, which skips inactive
        /// objects.
        /// </summary>
        public T GetComponentInChildren<T>()
        {
            T own = GetComponent<T>();
            if (own != null) return own;
            foreach (Transform child in transform.children)
            {
                T found = child.gameObject.GetComponentInChildren<T>();
                if (found != null) return found;
            }
            return default(T);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        internal bool awake;
        internal bool started;

        internal void Wake()
        {
            if (awake || destroyed) return;
            awake = true;
            Engine.Live.Add(this);
            // Only Awake is called; Unity follows it with OnEnable, and this stub never calls
            // OnEnable, OnDisable or OnDestroy.
            Engine.Call(this, "Awake");
        }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T GetComponentInChildren<T>() { return gameObject.GetComponentInChildren<T>(); }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Calls no Awake, unlike Unity's CreateInstance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() { return new T(); }
    }

    public class Transform : Component
    {
        internal Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localScale = Vector3.one;

        public Transform parent { get { return parentTransform; } }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (parentTransform != null) parentTransform.children.Remove(this);
            parentTransform = newParent;
            if (newParent != null) newParent.children.Add(this);
            if (gameObject.activeInHierarchy) gameObject.Wake();
        }

        /// A child by name, or a path of names separated by '/'.
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.parent)
            {
                if (t == other) return true;
            }
            return false;
        }
    }

    public class Sprite : Object { }
    public class Camera : Behaviour { }
    public class Animator : Behaviour { }

    /// What the host drives: the frame loop, and the calls of Awake, Start and Update.
    public static class Engine
    {
        internal static readonly List<Component> Live = new List<Component>();
        static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();
        internal static readonly HashSet<KeyCode> KeysDown = new HashSet<KeyCode>();

        /// One frame of the given length: Start where it has not run yet, then Update, on every live
        /// behaviour of an active object. The keys are those pressed in this frame.
        public static void Frame(float seconds = 0.1f, params KeyCode[] keysDown)
        {
            Time.unscaledTime += seconds;
            KeysDown.Clear();
            KeysDown.UnionWith(keysDown);
            Live.RemoveAll(c => c.destroyed);
            foreach (Component c in Live.ToArray())
            {
                if (c.destroyed || !c.gameObject.activeInHierarchy) continue;
                if (!c.started)
                {
                    c.started = true;
                    Call(c, "Start");
                }
                Call(c, "Update");
            }
            KeysDown.Clear();
        }

        internal static void Call(Component c, string method)
        {
            Type type = c.GetType();
            if (!Methods.TryGetValue((type, method), out MethodInfo m))
            {
                for (Type t = type; m == null && t != typeof(MonoBehaviour) && t != null; t = t.BaseType)
                {
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                Methods[(type, method)] = m;
            }
            // An exception from a message propagates to the caller here, where Unity logs it and
            // goes on with the other objects.
            if (m != null) m.Invoke(c, BindingFlags.DoNotWrapExceptions, null, null, null);
        }
    }
}
