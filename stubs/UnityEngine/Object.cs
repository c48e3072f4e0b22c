// Stand-in for the Unity engine's object model: objects, game objects, components and transforms.
// AddComponent wakes a component at once on an active scene object; an inactive object wakes when it
// is activated; objects read from a bundle are assets and never wake. Destroy runs OnDestroy.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        private bool destroyed;
        private string objectName = string.Empty;

        public Object()
        {
            Live.Add(this);
        }

        public virtual string name
        {
            get => objectName;
            set => objectName = value;
        }

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;

        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !IsNull(o);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);

        public override int GetHashCode() => base.GetHashCode();

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        /// <summary>
        /// Only game objects and components can be cloned here, and only public fields are copied;
        /// Unity clones any object and also copies serialized private fields.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject
                ?? throw new ArgumentException("Only game objects and components can be instantiated.");
            var map = new Dictionary<Object, Object>();
            GameObject clone = GameObject.CloneTree(source, map);
            clone.name = source.name + "(Clone)";
            clone.transform.SetParentKeepLocal(parent);
            foreach (var pair in map.Where(p => p.Key is Component && !(p.Key is Transform)))
                CopyPublicFields(pair.Key, pair.Value, map);
            clone.SetActive(source.activeSelf);
            return (T)map[original];
        }

        private static void CopyPublicFields(Object from, Object to, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo field in from.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
                field.SetValue(to, Remap(field.GetValue(from), field.FieldType, map));
        }

        private static object Remap(object value, Type type, Dictionary<Object, Object> map)
        {
            if (value is Object o)
                return map.TryGetValue(o, out var mapped) ? mapped : o;
            if (value is Array array)
            {
                var copy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                    copy.SetValue(Remap(array.GetValue(i), type.GetElementType(), map), i);
                return copy;
            }
            if (value is System.Collections.IList list && type.IsGenericType)
            {
                var copy = (System.Collections.IList)Activator.CreateInstance(type);
                foreach (var item in list)
                    copy.Add(Remap(item, type.GetGenericArguments()[0], map));
                return copy;
            }
            return value;
        }

        /// <summary>
        /// Destroy acts at once here, while Unity puts it off until the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj))
                return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToList())
                    DestroyImmediate(child.gameObject);
                go.transform.SetParentKeepLocal(null);
                foreach (Component component in go.components.ToList())
                    go.RemoveComponent(component);
            }
            else if (obj is Component component)
            {
                component.gameObject.RemoveComponent(component);
            }
            obj.MarkDestroyed();
        }

        internal void MarkDestroyed()
        {
            destroyed = true;
            Live.Remove(this);
        }

        /// <summary>
        /// Does nothing here, while Unity keeps the object alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        internal static void SendMessage(object target, string message)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null)
                    continue;
                try
                {
                    method.Invoke(target, null);
                }
                catch (TargetInvocationException ex)
                {
                    Debug.LogError(ex.InnerException);
                }
                return;
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool isAsset;

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeSelf { get; internal set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelf == value)
                return;
            activeSelf = value;
            WakeTree();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component component = Attach(type);
            Wake(component);
            return component;
        }

        private Component Attach(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.owner = this;
            components.Add(component);
            return component;
        }

        /// <summary>
        /// Only Awake is sent here; Unity also sends OnEnable and Start to an enabled behaviour.
        /// </summary>
        internal void Wake(Component component)
        {
            if (isAsset || component.awoken || !activeInHierarchy)
                return;
            component.awoken = true;
            SendMessage(component, "Awake");
        }

        internal void WakeTree()
        {
            if (!activeInHierarchy)
                return;
            foreach (var component in components.ToList())
                Wake(component);
            foreach (var child in transform.children.ToList())
                child.gameObject.WakeTree();
        }

        internal void RemoveComponent(Component component)
        {
            components.Remove(component);
            if (component.awoken)
                SendMessage(component, "OnDestroy");
            component.MarkDestroyed();
        }

        internal void MarkAsset()
        {
            isAsset = true;
            foreach (var child in transform.children)
                child.gameObject.MarkAsset();
        }

        internal static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var clone = new GameObject(source.name) { activeSelf = false };
            map[source] = clone;
            map[source.transform] = clone.transform;
            clone.transform.localPosition = source.transform.localPosition;
            clone.transform.localRotation = source.transform.localRotation;
            clone.transform.localScale = source.transform.localScale;
            foreach (var component in source.components.Skip(1))
                map[component] = clone.Attach(component.GetType());
            foreach (var child in source.transform.children)
            {
                var childClone = CloneTree(child.gameObject, map);
                childClone.activeSelf = child.gameObject.activeSelf;
                childClone.transform.SetParentKeepLocal(clone.transform);
            }
            return clone;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
                return;
            found.AddRange(components.OfType<T>());
            foreach (var child in transform.children)
                child.gameObject.Collect(found, includeInactive);
        }
    }

    public class Component : Object
    {
        internal GameObject owner;
        internal bool awoken;

        public GameObject gameObject => owner;
        public Transform transform => owner.transform;

        public override string name
        {
            get => owner.name;
            set => owner.name = value;
        }

        public T GetComponent<T>() => owner.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain flag here: setting it sends no OnEnable or OnDisable, as Unity does for a
        /// MonoBehaviour.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        // The engine's frame loop is not rebuilt: a call scheduled for a later frame never comes.
        public void Invoke(string methodName, float time)
        {
        }

        public void CancelInvoke(string methodName)
        {
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;

        public Vector3 localPosition { get; set; } = Vector3.zero;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get => parentTransform;
            set
            {
                Vector3 worldPosition = position;
                Quaternion worldRotation = rotation;
                SetParentKeepLocal(value);
                position = worldPosition;
                rotation = worldRotation;
            }
        }

        internal void SetParentKeepLocal(Transform value)
        {
            parentTransform?.children.Remove(this);
            parentTransform = value;
            value?.children.Add(this);
            gameObject.WakeTree();
        }

        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 inParent = localRotation * Vector3.Scale(localScale, point) + localPosition;
            return parentTransform == null ? inParent : parentTransform.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = parentTransform == null ? point : parentTransform.InverseTransformPoint(point);
            Vector3 local = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }

        public Transform Find(string path)
        {
            Transform current = this;
            foreach (var part in path.Split('/'))
            {
                current = current.children.FirstOrDefault(c => c.name == part);
                if (current == null)
                    return null;
            }
            return current;
        }
    }
}
