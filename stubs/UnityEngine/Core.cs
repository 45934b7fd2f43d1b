// Stand-in for Unity (UnityEngine): the core object model.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly HashSet<Object> Live = new();
        private static int nextId;
        private int id = ++nextId;
        private IntPtr m_CachedPtr;
        private string objectName = "";

        internal bool destroyed
        {
            get => m_CachedPtr == IntPtr.Zero;
            set => m_CachedPtr = value ? IntPtr.Zero : id;
        }

        public Object()
        {
            destroyed = false;
            Live.Add(this);
        }

        public string name
        {
            get => this is Component { gameObject: not null } c ? c.gameObject.name : objectName;
            set
            {
                if (this is Component { gameObject: not null } c) c.gameObject.name = value;
                else objectName = value;
            }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => id;

        private static bool Dead(Object o) => o is null || o.destroyed;

        public static bool operator ==(Object x, Object y) => Dead(x) ? Dead(y) : !Dead(y) && ReferenceEquals(x, y);
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object exists) => !Dead(exists);

        public override bool Equals(object other) => (other == null || other is Object) && this == (Object)other;
        public override int GetHashCode() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static void Destroy(Object obj)
        {
            Destroy(obj, 0f);
        }

        public static void Destroy(Object obj, float t)
        {
            if (Dead(obj)) return;
            // Unity delays every Destroy until after the current frame's Update loop; here a delay
            // of zero or less destroys at once, and a positive one waits for the first Frames.Step
            // whose time reaches it.
            if (t > 0f) Frames.Later(Time.time + t, () => DestroyImmediate(obj));
            else DestroyImmediate(obj);
        }

        /// <summary>
        /// allowDestroyingAssets is ignored in this stub.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false)
        {
            if (Dead(obj)) return;
            switch (obj)
            {
                case GameObject go:
                    go.transform.SetParent(null, true);
                    go.Kill();
                    break;
                // Unity refuses to destroy a Transform and logs an error; this stub returns
                // without a word.
                case Transform:
                    return;
                case Component c:
                    c.gameObject?.Remove(c);
                    break;
                default:
                    obj.destroyed = true;
                    Live.Remove(obj);
                    break;
            }
        }

        /// <summary>
        /// Unity marks the object to survive scene loads; this stub does nothing with it, as it has
        /// no scenes to load.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        /// <summary>
        /// The sort mode is ignored, so results come in the HashSet's order, where Unity sorts by
        /// instance ID when asked. Inactive GameObjects themselves still pass this filter, though
        /// Unity leaves them out by default.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            Live.OfType<T>().Where(o => o is not Component c || c.gameObject is { activeInHierarchy: true }).ToArray();

        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode) =>
            FindObjectsByType<Object>(sortMode).Where(type.IsInstanceOfType).ToArray();

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Copy(original, parent, worldPositionStays, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Copy(original, null, false, (position, rotation));

        private static Object Copy(Object original, Transform parent, bool worldPositionStays, (Vector3, Quaternion)? pose)
        {
            if (Dead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<Object, Object>();
            GameObject source = (original as GameObject) ?? (original as Component)?.gameObject;
            if (source == null)
            {
                Object copy = Fresh(original, map);
                copy.objectName = original.objectName + "(Clone)";
                Fill(copy, original, map);
                return copy;
            }
            GameObject root = source.CloneTree(map);
            root.name = source.name + "(Clone)";
            if (parent != null) root.transform.SetParent(parent, worldPositionStays);
            if (pose is var (position, rotation)) root.transform.SetPositionAndRotation(position, rotation);
            foreach (var (from, to) in map.ToList()) Fill(to, from, map);
            root.Activate();
            return map[original];
        }

        internal Object Clone()
        {
            var copy = (Object)MemberwiseClone();
            copy.id = ++nextId;
            Live.Add(copy);
            return copy;
        }

        // A new instance with its field initializers, as Unity makes before it deserializes a copy.
        internal static Object Fresh(Object original, Dictionary<Object, Object> map)
        {
            Type type = original.GetType();
            Object copy = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) == null
                ? original.Clone()
                : (Object)Activator.CreateInstance(type, true);
            map[original] = copy;
            return copy;
        }

        // Copies what Unity serializes: every field of the engine's own types, the public fields of the
        // others. References into the copied hierarchy point to the copies; lists and plain classes are
        // copied, other collections keep the new instance's value.
        private static void Fill(Object copy, Object original, Dictionary<Object, Object> map)
        {
            if (copy is GameObject || copy is Transform) return;
            for (Type type = original.GetType(); type != typeof(Object) && type != typeof(Component); type = type.BaseType)
            {
                if (type == typeof(MonoBehaviour)) continue;
                bool engine = type.Assembly == typeof(Object).Assembly;
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((engine || field.IsPublic && !field.IsInitOnly && !field.IsNotSerialized) && Duplicate(field.GetValue(original), map, 0, out object value))
                        field.SetValue(copy, value);
            }
        }

        private static readonly MethodInfo Shallow = typeof(object).GetMethod(nameof(MemberwiseClone), BindingFlags.Instance | BindingFlags.NonPublic);

        private static bool Duplicate(object value, Dictionary<Object, Object> map, int depth, out object copy)
        {
            copy = value;
            switch (value)
            {
                case null or string or ValueType:
                    return true;
                case Object o:
                    copy = map.TryGetValue(o, out Object mapped) ? mapped : o;
                    return true;
                case Array array:
                    var items = (Array)array.Clone();
                    for (int i = 0; i < items.Length; i++)
                        if (Duplicate(items.GetValue(i), map, depth + 1, out object item)) items.SetValue(item, i);
                    copy = items;
                    return true;
            }
            Type type = value.GetType();
            bool generic = type.IsGenericType && type.Namespace == "System.Collections.Generic";
            if (depth > 7 || value is Delegate || type.Namespace?.StartsWith("System") == true && !generic) return false;
            if (generic && value is IList list)
            {
                var fresh = (IList)Activator.CreateInstance(type);
                foreach (object element in list) fresh.Add(Duplicate(element, map, depth + 1, out object item) ? item : element);
                copy = fresh;
                return true;
            }
            if (generic && value is IDictionary dictionary)
            {
                var fresh = (IDictionary)Activator.CreateInstance(type);
                foreach (DictionaryEntry entry in dictionary) fresh[entry.Key] = Duplicate(entry.Value, map, depth + 1, out object item) ? item : entry.Value;
                copy = fresh;
                return true;
            }
            if (generic) return false;
            copy = Shallow.Invoke(value, null);
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                    if (Duplicate(field.GetValue(value), map, depth + 1, out object item)) field.SetValue(copy, item);
            return true;
        }
    }

    public enum FindObjectsSortMode
    {
        None = 0,
        InstanceID = 1
    }

    public class Component : Object
    {
        internal GameObject owner;
        internal bool awoken;

        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;

        public Component GetComponent(Type type) => owner.GetComponent(type);
        public T GetComponent<T>() => owner.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => owner.GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => owner.GetComponentsInChildren(includeInactive, result);
        public T GetComponentInParent<T>(bool includeInactive = false) => owner.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type type) => owner.GetComponentInParent(type);
        public void GetComponentsInParent<T>(bool includeInactive, List<T> results) => owner.GetComponentsInParent(includeInactive, results);
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (awoken && owner is { activeInHierarchy: true }) Frames.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => isEnabled && owner is { activeInHierarchy: true };
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        public bool useGUILayout { get; set; } = true;

        /// <summary>
        /// Unity refuses to start a coroutine on an inactive GameObject and logs an error; this
        /// stub runs it up to its first yield anyway.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            coroutine.Advance();
            if (!coroutine.done) Frames.Routines.Add(coroutine);
            return coroutine;
        }

        public Coroutine StartCoroutine(string methodName) =>
            Frames.Send(this, methodName) is IEnumerator routine ? StartCoroutine(routine) : null;

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null) routine.done = true;
        }

        public void StopCoroutine(IEnumerator routine)
        {
            // Unity stops only this behaviour's coroutines; this stub also stops a matching
            // routine run by any other behaviour.
            foreach (Coroutine coroutine in Frames.Routines.Where(c => c.Runs(routine))) coroutine.done = true;
        }

        public void StopCoroutine(string methodName)
        {
            // Unity's string overload stops only coroutines started with StartCoroutine(string);
            // this stub stops any running iterator method of that name on this behaviour.
            foreach (Coroutine coroutine in Frames.Routines.Where(c => c.owner == this && c.Runs(methodName))) coroutine.done = true;
        }

        public void Invoke(string methodName, float time)
        {
            Frames.Invokes.Add(new Frames.Invocation(this, methodName, Time.time + time, -1f));
        }

        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            Frames.Invokes.Add(new Frames.Invocation(this, methodName, Time.time + time, repeatRate));
        }

        public bool IsInvoking(string methodName) => Frames.Invokes.Any(i => i.Target == this && i.Method == methodName);

        public void CancelInvoke()
        {
            Frames.Invokes.RemoveAll(i => i.Target == this);
        }

        public void CancelInvoke(string methodName)
        {
            Frames.Invokes.RemoveAll(i => i.Target == this && i.Method == methodName);
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Unity calls Awake and OnEnable on the new instance; this stub only constructs it and
        /// sends no messages.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
    }

    public sealed class GameObject : Object
    {
        internal List<Component> components = new();
        private bool active = true;
        public int layer { get; set; }

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type type in components) AddComponent(type);
        }

        public Transform transform { get; private set; }
        /// <summary>
        /// Every GameObject reports a fresh scene named main here, where Unity gives the scene the
        /// object belongs to.
        /// </summary>
        public SceneManagement.Scene scene => new() { name = "main" };
        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Unity treats a name containing '/' as a path through the hierarchy; this stub compares
        /// the whole string with each object's name.
        /// </summary>
        public static GameObject Find(string name) =>
            Live.OfType<GameObject>().FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value) return;
            List<Component> before = Tree(false).Where(c => c.owner.activeInHierarchy).ToList();
            active = value;
            if (value) Activate();
            else
                foreach (Behaviour behaviour in before.OfType<Behaviour>().Where(b => b.awoken && b.enabled))
                    Frames.Send(behaviour, "OnDisable");
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType.IsInstanceOfType(transform)) return transform;
                var replacement = (Transform)Activator.CreateInstance(componentType, true);
                replacement.Take(transform);
                components.Remove(transform);
                Attach(replacement);
                return replacement;
            }
            var component = (Component)Activator.CreateInstance(componentType, true);
            Attach(component);
            if (activeInHierarchy) Wake(component);
            return component;
        }

        private void Attach(Component component)
        {
            component.owner = this;
            if (component is Transform t)
            {
                components.Insert(0, t);
                transform = t;
            }
            else components.Add(component);
        }

        private static void Wake(Component component)
        {
            if (!component.awoken)
            {
                component.awoken = true;
                Frames.Send(component, "Awake");
            }
            if (component is Behaviour { enabled: true } && component.owner != null) Frames.Send(component, "OnEnable");
        }

        internal void Activate()
        {
            if (!activeInHierarchy) return;
            foreach (Component component in components.ToList()) Wake(component);
            foreach (Transform child in transform.children.ToList()) child.gameObject.Activate();
        }

        internal void Remove(Component component)
        {
            if (!components.Remove(component)) return;
            // An awoken component hears OnDestroy even when its object was since made inactive.
            if (component.awoken)
            {
                if (activeInHierarchy && component is Behaviour { enabled: true }) Frames.Send(component, "OnDisable");
                Frames.Send(component, "OnDestroy");
            }
            component.owner = null;
            component.destroyed = true;
            Live.Remove(component);
        }

        internal void Kill()
        {
            foreach (Transform child in transform.children.ToList()) child.gameObject.Kill();
            foreach (Component component in Enumerable.Reverse(components).ToList()) Remove(component);
            destroyed = true;
            Live.Remove(this);
        }

        internal GameObject CloneTree(Dictionary<Object, Object> map)
        {
            var copy = (GameObject)Clone();
            map[this] = copy;
            copy.components = new List<Component>();
            foreach (Component component in components)
            {
                Component twin = component is Transform t ? t.CloneAlone() : (Component)Fresh(component, map);
                twin.awoken = false;
                copy.Attach(twin);
                map[component] = twin;
            }
            foreach (Transform child in transform.children)
                child.gameObject.CloneTree(map).transform.SetParent(copy.transform, false);
            return copy;
        }

        // Components of this object and its children, inactive children too when asked.
        internal IEnumerable<Component> Tree(bool onlyActive)
        {
            if (onlyActive && !activeInHierarchy) yield break;
            foreach (Component component in components.ToList()) yield return component;
            foreach (Transform child in transform.children.ToList())
            foreach (Component component in child.gameObject.Tree(onlyActive))
                yield return component;
        }

        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => Tree(!includeInactive).OfType<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Tree(!includeInactive).OfType<T>().ToArray();

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            results.AddRange(Tree(!includeInactive).OfType<T>());
        }

        private IEnumerable<Component> Ancestry(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    foreach (Component component in t.gameObject.components.ToList())
                        yield return component;
        }

        public T GetComponentInParent<T>(bool includeInactive = false) => Ancestry(includeInactive).OfType<T>().FirstOrDefault();
        public Component GetComponentInParent(Type type) => Ancestry(false).FirstOrDefault(type.IsInstanceOfType);

        public void GetComponentsInParent<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            results.AddRange(Ancestry(includeInactive).OfType<T>());
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal List<Transform> children = new();
        private Transform parentTransform;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get => parentTransform;
            set => SetParent(value, true);
        }

        public Transform root => parentTransform == null ? this : parentTransform.root;
        public int childCount => children.Count;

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

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        public Vector3 lossyScale => parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Matrix4x4 localToWorldMatrix => Matrix4x4.FromPoint(TransformPoint);
        public Matrix4x4 worldToLocalMatrix => Matrix4x4.FromPoint(InverseTransformPoint);

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.parentTransform)
                if (t == parent) return true;
            return false;
        }

        public void SetParent(Transform parent)
        {
            SetParent(parent, true);
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == parentTransform) return;
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            parentTransform?.children.Remove(this);
            parentTransform = parent;
            parent?.children.Add(this);
            if (!worldPositionStays) return;
            rotation = worldRotation;
            position = worldPosition;
            Vector3 scale = parent == null ? Vector3.one : parent.lossyScale;
            localScale = new Vector3(Divide(worldScale.x, scale.x), Divide(worldScale.y, scale.y), Divide(worldScale.z, scale.z));
        }

        private static float Divide(float a, float b) => b == 0f ? a : a / b;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.rotation = rotation;
            this.position = position;
        }

        public void Translate(Vector3 translation, Space relativeTo)
        {
            position += relativeTo == Space.World ? translation : TransformDirection(translation);
        }

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 TransformVector(Vector3 vector) => rotation * Vector3.Scale(lossyScale, vector);
        public Vector3 TransformPoint(Vector3 point) => position + TransformVector(point);

        public Vector3 InverseTransformVector(Vector3 vector)
        {
            Vector3 local = Quaternion.Inverse(rotation) * vector, scale = lossyScale;
            return new Vector3(Divide(local.x, scale.x), Divide(local.y, scale.y), Divide(local.z, scale.z));
        }

        public Vector3 InverseTransformPoint(Vector3 position) => InverseTransformVector(position - this.position);

        public Transform GetChild(int index) => children[index];

        public Transform Find(string n)
        {
            Transform found = this;
            foreach (string part in n.Split('/'))
            {
                found = found.children.FirstOrDefault(c => c.name == part);
                if (found == null) return null;
            }
            return found;
        }

        public int GetSiblingIndex() => parentTransform?.children.IndexOf(this) ?? 0;

        public void SetSiblingIndex(int index)
        {
            if (parentTransform == null) return;
            parentTransform.children.Remove(this);
            parentTransform.children.Insert(Mathf.Clamp(index, 0, parentTransform.children.Count), this);
        }

        public void SetAsFirstSibling()
        {
            SetSiblingIndex(0);
        }

        public void SetAsLastSibling()
        {
            SetSiblingIndex(int.MaxValue);
        }

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        // Moves this transform's place, pose and children onto a replacement (AddComponent<RectTransform>).
        internal void Take(Transform old)
        {
            localPosition = old.localPosition;
            localRotation = old.localRotation;
            localScale = old.localScale;
            parentTransform = old.parentTransform;
            if (parentTransform != null) parentTransform.children[parentTransform.children.IndexOf(old)] = this;
            foreach (Transform child in old.children)
            {
                child.parentTransform = this;
                children.Add(child);
            }
        }

        internal Transform CloneAlone()
        {
            var copy = (Transform)Clone();
            copy.children = new List<Transform>();
            copy.parentTransform = null;
            return copy;
        }
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis
        {
            Horizontal = 0,
            Vertical = 1
        }

        public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new(100f, 100f);
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);

        private Vector2 ParentSize => parent is RectTransform p ? p.rect.size : Vector2.zero;
        private Vector2 Size => sizeDelta + Vector2.Scale(anchorMax - anchorMin, ParentSize);

        public Rect rect
        {
            get
            {
                Vector2 size = Size;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Vector2 span = Vector2.Scale(anchorMax - anchorMin, ParentSize);
            sizeDelta = axis == Axis.Horizontal ? new Vector2(size - span.x, sizeDelta.y) : new Vector2(sizeDelta.x, size - span.y);
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
        }
    }
}
