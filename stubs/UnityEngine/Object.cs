// Stand-in for the Unity engine (UnityEngine.Object, GameObject, Component, MonoBehaviour, Transform):
// not Unity itself, only the parts of its object model that SkaffaCity's scripts and the example call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; }

        // As in Unity, a destroyed object compares equal to null
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        /// <summary>
        /// Equals compares references only, so a destroyed object's Equals(null) is false here; in
        /// Unity it is true, as with ==.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();
        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;

        public static void Destroy(Object obj) => PlayerLoop.Destroy(obj);

        // One scene that is never unloaded: every object already survives
        public static void DontDestroyOnLoad(Object target) { }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Object =>
            PlayerLoop.objects.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().ToArray();

        public static T Instantiate<T>(T original) where T : Object
        {
            Transform source = original is GameObject g ? g.transform : (original as Component).transform;
            return Instantiate(original, source.position, source.rotation);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component).gameObject;
            GameObject copy = source.Clone(null);
            copy.name = source.name + "(Clone)";
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            // Only Awake is sent to the copy; Unity also sends OnEnable to each active, enabled
            // behaviour.
            copy.AwakeHierarchy();
            return original is GameObject ? copy as T : copy.components[source.components.IndexOf(original as Component)] as T;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            PlayerLoop.objects.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            // Unity also sends OnEnable or OnDisable here; this stub only wakes components that
            // never had Awake.
            active = value;
            if (activeInHierarchy)
            {
                AwakeHierarchy();
            }
        }

        public T AddComponent<T>() where T : Component
        {
            T component = (T)Activator.CreateInstance(typeof(T), true);
            Attach(component);
            if (activeInHierarchy)
            {
                PlayerLoop.Awake(component);
            }
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            Hierarchy().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().ToArray();

        internal IEnumerable<GameObject> Hierarchy() => new[] { this }.Concat(transform.children.SelectMany(c => c.gameObject.Hierarchy()));

        internal void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }

        internal void AwakeHierarchy()
        {
            foreach (Component component in Hierarchy().Where(g => g.activeInHierarchy).SelectMany(g => g.components).ToList())
            {
                PlayerLoop.Awake(component);
            }
        }

        // A copy with its children and components, their serialized field values copied, not yet awake
        internal GameObject Clone(Transform parent)
        {
            GameObject copy = new GameObject(name);
            copy.active = active;
            copy.transform.position = transform.position;
            copy.transform.rotation = transform.rotation;
            copy.transform.SetParent(parent);
            foreach (Component component in components.Where(c => !(c is Transform)))
            {
                Component clone = (Component)Activator.CreateInstance(component.GetType(), true);
                for (Type type = component.GetType(); type != typeof(MonoBehaviour) && type != typeof(Behaviour) && type != typeof(Component); type = type.BaseType)
                {
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        // Every public field is copied by reference, [NonSerialized] ones and
                        // types such as Dictionary included. Unity copies only serialized fields,
                        // copies serializable classes and lists by value, and points references
                        // into the cloned hierarchy at the clones.
                        if (field.IsPublic || field.IsDefined(typeof(SerializeField)))
                        {
                            field.SetValue(clone, field.GetValue(component));
                        }
                    }
                }
                if (component is Behaviour behaviour)
                {
                    ((Behaviour)clone).enabled = behaviour.enabled;
                }
                copy.Attach(clone);
            }
            foreach (Transform child in transform.children.ToList())
            {
                child.gameObject.Clone(copy.transform);
            }
            return copy;
        }
    }

    public class Component : Object
    {
        internal bool awoken;

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting enabled sends no OnEnable or OnDisable here, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine) => PlayerLoop.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine routine) => routine.done = true;
        public void Invoke(string methodName, float time) => PlayerLoop.AddInvoke(this, methodName, time, 0f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => PlayerLoop.AddInvoke(this, methodName, time, repeatRate);
        public void CancelInvoke(string methodName) => PlayerLoop.CancelInvoke(this, methodName);
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        /// <summary>
        /// position is stored as given, so moving a parent leaves its children where they are; in
        /// Unity, position is the world position, derived through the parent chain.
        /// </summary>
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value.x, value.y, value.z); }
        public Transform parent { get; private set; }

        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal bool done;
        internal int resumeFrame;
        internal float resumeAt;
        internal object waitingOn;
    }

    public class AsyncOperation : YieldInstruction
    {
        internal volatile bool done;

        public bool isDone => done;
    }
}
