// Stand-in for the Unity engine: plain code that lets the project's scripts run; not Unity.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Unity overloads == so that a destroyed object equals null. Here comparison is by reference,
    /// so a destroyed object stays non-null and only m_Destroyed marks it.
    /// </summary>
    public class Object
    {
        internal bool m_Destroyed;

        /// <summary>
        /// Clones the whole hierarchy with the serialized fields of its components; references into
        /// the original hierarchy point at the clones.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool instantiateInWorldSpace)
        {
            var map = new Dictionary<Object, Object>();
            var clone = CloneTree(original, map);
            foreach (var pair in map)
            {
                if (pair.Key is Component)
                {
                    CopyFields(pair.Key, pair.Value, map);
                }
            }

            if (instantiateInWorldSpace)
            {
                clone.transform.localPosition = original.transform.position;
                clone.transform.localRotation = original.transform.rotation;
                clone.transform.localScale = original.transform.lossyScale;
            }

            clone.transform.SetParent(parent, instantiateInWorldSpace);
            return clone;
        }

        /// <summary>
        /// Destroys at once, inside the call, whereas Unity waits until after the current Update
        /// loop. A Transform passed here is also removed from its object, which Unity refuses with
        /// a logged error.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject)
            {
                gameObject.Kill();
                return;
            }

            (obj as MonoBehaviour)?.Kill();
            (obj as Component)?.gameObject.m_Components.Remove((Component)obj);
            obj.m_Destroyed = true;
        }

        /// <summary>
        /// There are no scenes to unload here.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        private static GameObject CloneTree(GameObject original, Dictionary<Object, Object> map)
        {
            var clone = new GameObject { m_Active = original.m_Active };
            map[original] = clone;
            foreach (var component in original.m_Components)
            {
                map[component] = component is Transform ? clone.transform : clone.Add(component.GetType());
            }

            foreach (var child in original.transform.m_Children)
            {
                var childClone = CloneTree(child.gameObject, map).transform;
                childClone.m_Parent = clone.transform;
                clone.transform.m_Children.Add(childClone);
            }

            return clone;
        }

        /// <summary>
        /// Copies what Unity serializes: public or [SerializeField] fields of serializable types.
        /// </summary>
        private static void CopyFields(object source, object target, Dictionary<Object, Object> map)
        {
            for (var type = source.GetType(); type != null; type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!field.IsInitOnly && !field.IsDefined(typeof(NonSerializedAttribute)) && (field.IsPublic || field.IsDefined(typeof(SerializeField))) && IsSerializable(field.FieldType))
                    {
                        field.SetValue(target, Copy(field.GetValue(source), map));
                    }
                }
            }
        }

        private static bool IsSerializable(Type type)
        {
            // Nested arrays and lists pass this check and get copied, though Unity serializes
            // neither.
            if (type.IsArray)
            {
                return IsSerializable(type.GetElementType());
            }

            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                return IsSerializable(type.GetGenericArguments()[0]);
            }

            return type.IsPrimitive || type.IsEnum || type == typeof(string) || typeof(Object).IsAssignableFrom(type) ||
                   type.IsDefined(typeof(SerializableAttribute), false) && !(type.Namespace + ".").StartsWith("System.");
        }

        private static object Copy(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                // A null field stays null in the clone, whereas Unity gives a null field of a
                // user-defined serializable class a new instance.
                case null:
                case string:
                    return value;
                case Object obj:
                    return map.TryGetValue(obj, out var clone) ? clone : obj;
                case Array array:
                    var arrayCopy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (var i = 0; i < array.Length; i++)
                    {
                        arrayCopy.SetValue(Copy(array.GetValue(i), map), i);
                    }
                    return arrayCopy;
                case IList list:
                    var listCopy = (IList)Activator.CreateInstance(list.GetType());
                    foreach (var item in list)
                    {
                        listCopy.Add(Copy(item, map));
                    }
                    return listCopy;
            }

            var type = value.GetType();
            if (type.IsPrimitive || type.IsEnum)
            {
                return value;
            }

            var copy = Activator.CreateInstance(type, true);
            CopyFields(value, copy, map);
            return copy;
        }
    }

    public class GameObject : Object
    {
        internal bool m_Active = true;
        internal readonly List<Component> m_Components = new List<Component>();

        public GameObject()
        {
            transform = (Transform)Add(typeof(Transform));
            Engine.objects.Add(this);
        }

        public Transform transform { get; }

        internal bool activeInHierarchy => m_Active && !m_Destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            m_Active = value;
            Sync();
        }

        /// <summary>
        /// Adds the components named by [RequireComponent] first; on an active object the new
        /// component gets Awake and OnEnable at once.
        /// </summary>
        public T AddComponent<T>() where T : Component
        {
            foreach (RequireComponent required in typeof(T).GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (!m_Components.Exists(required.m_Type.IsInstanceOfType))
                {
                    Add(required.m_Type);
                }
            }

            var component = (T)Add(typeof(T));
            Sync();
            return component;
        }

        /// <summary>
        /// Searches depth first; inactive objects only when asked, as in Unity.
        /// </summary>
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var found = Collect(includeInactive, new List<T>());
            return found.Count > 0 ? found[0] : default;
        }

        internal Component Add(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            m_Components.Add(component);
            return component;
        }

        internal List<T> Collect<T>(bool includeInactive, List<T> list)
        {
            if (includeInactive || activeInHierarchy)
            {
                foreach (var component in m_Components)
                {
                    if (component is T match)
                    {
                        list.Add(match);
                    }
                }

                foreach (var child in transform.m_Children)
                {
                    child.gameObject.Collect(includeInactive, list);
                }
            }

            return list;
        }

        /// <summary>
        /// Brings every behaviour below this object in line with its active state.
        /// </summary>
        internal void Sync()
        {
            foreach (var component in m_Components.ToArray())
            {
                if (component is MonoBehaviour behaviour && !behaviour.m_Destroyed)
                {
                    behaviour.SetLive(activeInHierarchy);
                }
            }

            foreach (var child in transform.m_Children.ToArray())
            {
                child.gameObject.Sync();
            }
        }

        internal void Kill()
        {
            if (m_Destroyed)
            {
                return;
            }

            foreach (var child in transform.m_Children.ToArray())
            {
                child.gameObject.Kill();
            }

            foreach (var component in m_Components.ToArray())
            {
                (component as MonoBehaviour)?.Kill();
            }

            m_Destroyed = true;
            transform.parent?.m_Children.Remove(transform);
            Engine.objects.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>()
        {
            foreach (var component in gameObject.m_Components)
            {
                if (component is T match)
                {
                    return match;
                }
            }

            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);

        /// <summary>
        /// Active objects only, as in Unity.
        /// </summary>
        public T[] GetComponentsInChildren<T>() => gameObject.Collect(false, new List<T>()).ToArray();
    }

    public class MonoBehaviour : Component
    {
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<(Type, string), MethodInfo> s_Messages =
            new System.Collections.Concurrent.ConcurrentDictionary<(Type, string), MethodInfo>();

        internal bool m_Awake;
        internal bool m_Live;
        internal bool m_Started;
        private readonly List<IEnumerator> m_Coroutines = new List<IEnumerator>();

        /// <summary>
        /// Runs the routine to its first yield at once, then resumes it each frame after Update.
        /// </summary>
        public void StartCoroutine(IEnumerator routine)
        {
            // The routine starts even on an inactive object, where Unity logs an error and runs
            // nothing.
            m_Coroutines.Add(routine);
            Advance(routine);
        }

        internal void StepCoroutines()
        {
            foreach (var routine in m_Coroutines.ToArray())
            {
                // Only a WaitForSecondsRealtime holds a routine back. Any other yielded value, a
                // nested IEnumerator included, lets it resume next frame, whereas Unity first runs
                // the nested routine to its end.
                if (m_Live && !(routine.Current is WaitForSecondsRealtime wait && wait.keepWaiting))
                {
                    Advance(routine);
                }
            }
        }

        private void Advance(IEnumerator routine)
        {
            try
            {
                if (routine.MoveNext())
                {
                    return;
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e, this);
            }

            m_Coroutines.Remove(routine);
        }

        internal void SetLive(bool live)
        {
            if (live == m_Live)
            {
                return;
            }

            if (live && !m_Awake)
            {
                m_Awake = true;
                Send("Awake");
                if (m_Destroyed || !gameObject.activeInHierarchy)
                {
                    return;
                }
            }

            m_Live = live;
            if (!live)
            {
                m_Coroutines.Clear();
            }

            Send(live ? "OnEnable" : "OnDisable");
        }

        internal void Kill()
        {
            if (m_Destroyed)
            {
                return;
            }

            SetLive(false);
            m_Destroyed = true;
            if (m_Awake)
            {
                Send("OnDestroy");
            }
        }

        /// <summary>
        /// Calls the message method as Unity does: found by name at any visibility, the most derived
        /// one; an exception is logged and the frame goes on.
        /// </summary>
        internal void Send(string message)
        {
            var method = s_Messages.GetOrAdd((GetType(), message), Find);
            try
            {
                // The returned value is dropped, so a Start declared to return IEnumerator never
                // runs at all, whereas Unity starts it as a coroutine.
                method?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
            }
            catch (Exception e)
            {
                Debug.LogException(e, this);
            }
        }

        private static MethodInfo Find((Type, string) key)
        {
            for (var type = key.Item1; type != typeof(MonoBehaviour); type = type.BaseType)
            {
                var method = type.GetMethod(key.Item2, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                if (method != null)
                {
                    return method;
                }
            }

            return null;
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only constructs the object, whereas Unity also calls its Awake and OnEnable.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public class Material : Object
    {
    }

    public class Sprite : Object
    {
    }

    public class Renderer : Component
    {
        public bool enabled = true;

        [SerializeField]
        private Material[] m_Materials = new Material[0];

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials.Length == 0)
                {
                    m_Materials = new Material[1];
                }

                m_Materials[0] = value;
            }
        }

        /// <summary>
        /// Returns a copy; assign the array back to change it.
        /// </summary>
        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = (Material[])value.Clone();
        }
    }

    public class CanvasGroup : Component
    {
        public float alpha = 1f;
        public bool interactable = true;
        public bool blocksRaycasts = true;
    }
}
