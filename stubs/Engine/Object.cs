// Stand-in for the Unity engine's object model (Object, GameObject, Component, Behaviour,
// Transform, RectTransform): a plain in-memory hierarchy, so the plug-in's code can run here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        [NonSerialized] private bool _destroyed;
        [NonSerialized] private string _name;

        public virtual string name { get => _name; set => _name = value; }

        // A destroyed object compares equal to null, as in the engine.
        private static Object Alive(Object o) => o is null || o._destroyed ? null : o;
        public static bool operator ==(Object a, Object b) => ReferenceEquals(Alive(a), Alive(b));
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o) != null;
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Copies the whole hierarchy of a GameObject or component; references to objects inside
        /// it point at their copies. Returns the copy of the original.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            // Unlike Unity, the copies are not sent Awake. Every field not marked NonSerialized is
            // copied, private ones included, where Unity copies only serialized fields.
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(source, map);
            copy.name = source.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Key is Component) CopyFields(pair.Key, pair.Value, map);
            copy.transform.SetParent(parent, false);
            return (T)map[original];
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, source.transform.GetType());
            copy.SetActive(source.activeSelf);
            map[source] = copy;
            foreach (Component component in source.GetComponents<Component>())
                map[component] = component is Transform ? copy.transform : copy.Attach(component.GetType());
            foreach (Transform child in source.transform)
                CopyTree(child.gameObject, map).transform.SetParent(copy.transform, false);
            return copy;
        }

        private static void CopyFields(Object from, Object to, Dictionary<Object, Object> map)
        {
            for (Type type = from.GetType(); type != typeof(Object); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!field.IsNotSerialized) field.SetValue(to, Remap(field.GetValue(from), map));
                }
            }
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o) return map.TryGetValue(o, out Object copy) ? copy : o;
            if (value is Events.UnityEvent e) return e.Copy();
            if (value is Array array && typeof(Object).IsAssignableFrom(array.GetType().GetElementType()))
            {
                Array copy = (Array)array.Clone();
                for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map), i);
                return copy;
            }
            return value;
        }

        /// <summary>Every component of the type on an active object.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
            => GameObject.All.Where(gameObject => gameObject.activeInHierarchy).SelectMany(gameObject => gameObject.GetComponents<T>()).ToArray();

        /// <summary>Marks the object destroyed at once, detaches it and calls OnDestroy.</summary>
        public static void Destroy(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject gameObject)
            {
                gameObject.transform.SetParent(null);
                gameObject.Kill();
            }
            else if (obj is Component component)
            {
                component.gameObject.Detach(component);
                component.Kill();
            }
            else obj._destroyed = true;
        }

        internal virtual void Kill()
        {
            _destroyed = true;
            Send(this, "OnDestroy");
        }

        /// <summary>Calls a message method such as Awake or OnDestroy when the object has one.</summary>
        internal static void Send(object target, string message)
        {
            target.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(target, null);
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        private readonly List<Component> _components = new List<Component>();
        private bool _active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            All.Add(this);
            transform = (Transform)Attach(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (Type type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public Transform transform { get; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Adds the component and calls its Awake.</summary>
        public Component AddComponent(Type type)
        {
            Component component = Attach(type);
            Send(component, "Awake");
            return component;
        }

        internal Component Attach(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component._gameObject = this;
            _components.Add(component);
            return component;
        }

        internal void Detach(Component component) => _components.Remove(component);

        internal override void Kill()
        {
            foreach (Transform child in transform.Cast<Transform>().ToList()) child.gameObject.Kill();
            foreach (Component component in _components.ToList()) component.Kill();
            _components.Clear();
            All.Remove(this);
            base.Kill();
        }

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => _components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(_components.OfType<T>());
            foreach (Transform child in transform) child.gameObject.Collect(found, includeInactive);
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject _gameObject;

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject.transform;
        public override string name { get => _gameObject.name; set => _gameObject.name = value; }

        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentsInChildren<T>(includeInactive);

        /// <summary>
        /// Walks up through inactive objects too; Unity's default search skips components on
        /// inactive objects.
        /// </summary>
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

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain field here: changing it, or calling SetActive, sends no OnEnable or OnDisable as
        /// Unity does.
        /// </summary>
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component, IEnumerable
    {
        [NonSerialized] private Transform _parent;
        [NonSerialized] private readonly List<Transform> _children = new List<Transform>();
        public Vector3 position;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value); }
        public IEnumerator GetEnumerator() => _children.GetEnumerator();

        /// <summary>
        /// worldPositionStays is ignored and position is a plain field, so reparenting never moves
        /// anything, unlike Unity.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            if (!(_parent is null)) _parent._children.Remove(this);
            _parent = parent;
            if (!(parent is null)) parent._children.Add(this);
        }

        /// <summary>Finds a descendant by a path of child names such as "a/b".</summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current._children.FirstOrDefault(child => child.name == part);
                if (current == null) return null;
            }
            return current;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta;
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);

        /// <summary>
        /// Built from sizeDelta and pivot alone; in Unity this matches only when anchorMin equals
        /// anchorMax, since stretched anchors add the parent's size.
        /// </summary>
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);

        // The lower left and upper right corners relative to the anchors; setting one moves that
        // corner and keeps the other.
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 change = value - offsetMin;
                sizeDelta = sizeDelta - change;
                anchoredPosition = anchoredPosition + Vector2.Scale(change, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 change = value - offsetMax;
                sizeDelta = sizeDelta + change;
                anchoredPosition = anchoredPosition + Vector2.Scale(change, pivot);
            }
        }
    }
}
