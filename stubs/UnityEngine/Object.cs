// Stand-in for the Unity engine's object model: Object (names, instance ids, Destroy with Unity's
// destroyed-equals-null, Instantiate that deep-copies a hierarchy), GameObject, Component, Transform,
// MonoBehaviour (Awake and OnDestroy messages) and ScriptableObject. Nothing is rendered or simulated.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    private static int nextId;
    private int id = ++nextId;
    private bool destroyed;
    public virtual string name { get; set; } = "";
    public int GetInstanceID() => id;
    public override string ToString() => name;
    public override bool Equals(object other) => ReferenceEquals(this, other);
    public override int GetHashCode() => id;

    // A destroyed object compares equal to null and converts to false, as in Unity.
    public static implicit operator bool(Object obj) => obj is not null && !obj.destroyed;
    public static bool operator ==(Object a, Object b) { bool live = a, otherLive = b; return live && otherLive ? ReferenceEquals(a, b) : live == otherLive; }
    public static bool operator !=(Object a, Object b) => !(a == b);

    /// <summary>
    /// Destroys at once, so the object equals null right after the call. In Unity, Destroy takes
    /// effect at the end of the current frame.
    /// </summary>
    public static void Destroy(Object obj) { if (obj) obj.Release(); }
    /// <summary>
    /// Does nothing in this stub. Unity keeps the target alive across scene loads.
    /// </summary>
    public static void DontDestroyOnLoad(Object target) { }
    internal virtual void Release() => destroyed = true;

    public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

    /// <summary>
    /// Copies the object; a GameObject comes with all its children and components. References inside
    /// the copied hierarchy point at the copies, other objects (meshes, materials, prefabs) stay shared,
    /// and plain data (lists, arrays, serialized classes) is copied deeply.
    /// </summary>
    public static T Instantiate<T>(T original, Transform parent) where T : Object
    {
        var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
        // Instantiating a component copies only that component here. Unity copies its whole
        // GameObject and returns the copy of the component.
        var originals = original is GameObject root
            ? root.Tree().SelectMany(g => new Object[] { g }.Concat(g.components)).ToList()
            : new List<Object> { original };
        foreach (Object source in originals)
        {
            // MemberwiseClone copies every field, private and non-serialized ones included.
            // Unity's Instantiate copies only serialized fields.
            var copy = (Object)source.MemberwiseClone();
            copy.id = ++nextId;
            if (copy is MonoBehaviour behaviour) behaviour.awake = false;
            map[source] = copy;
        }
        foreach (Object source in originals) CopyFields(map[source], map);
        var result = (T)map[original];
        result.name = original.name + "(Clone)";
        if (result is GameObject clone)
        {
            clone.transform.parentTransform = null;
            clone.transform.SetParent(parent, false);
            clone.Wake();
        }
        return result;
    }

    private static readonly Dictionary<Type, FieldInfo[]> Fields = new();

    private static void CopyFields(object target, Dictionary<object, object> map)
    {
        if (target is Array array)
        {
            if (!array.GetType().GetElementType()!.IsValueType)
                for (int i = 0; i < array.Length; i++) array.SetValue(CopyValue(array.GetValue(i), map), i);
            return;
        }
        if (!Fields.TryGetValue(target.GetType(), out FieldInfo[] fields))
        {
            var list = new List<FieldInfo>();
            for (Type type = target.GetType(); type != null && type != typeof(Object); type = type.BaseType)
                list.AddRange(type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Where(f => !f.FieldType.IsValueType));
            Fields[target.GetType()] = fields = list.ToArray();
        }
        foreach (FieldInfo field in fields) field.SetValue(target, CopyValue(field.GetValue(target), map));
    }

    private static object CopyValue(object value, Dictionary<object, object> map)
    {
        if (value == null || value is string || value is Type || value is Delegate || value is MemberInfo) return value;
        if (map.TryGetValue(value, out object mapped) || value is Object) return mapped ?? value;
        object copy = value is Array array ? array.Clone() : typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(value, null);
        map[value] = copy;
        CopyFields(copy, map);
        return copy;
    }
}

public sealed class GameObject : Object
{
    internal readonly List<Component> components = new();
    private bool active = true;
    public Transform transform { get; private set; }

    public GameObject(string name = "", params Type[] components)
    {
        this.name = name;
        transform = (Transform)AddComponent(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
        foreach (Type type in components.Where(t => t != typeof(RectTransform))) AddComponent(type);
    }

    public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

    public void SetActive(bool value)
    {
        active = value;
        Wake();
    }

    // Behaviours get Awake once, when they first are active in the hierarchy.
    internal void Wake()
    {
        if (!activeInHierarchy) return;
        foreach (GameObject g in Tree().Where(g => g.activeInHierarchy).ToList())
            foreach (MonoBehaviour behaviour in g.components.OfType<MonoBehaviour>().ToList()) behaviour.Awaken();
    }

    internal IEnumerable<GameObject> Tree() => new[] { this }.Concat(transform.children.SelectMany(c => c.gameObject.Tree()));

    public Component AddComponent(Type type)
    {
        var component = (Component)Activator.CreateInstance(type, true)!;
        component.gameObject = this;
        components.Add(component);
        if (component is MonoBehaviour behaviour && activeInHierarchy) behaviour.Awaken();
        return component;
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        => Tree().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();

    /// <summary>
    /// Inactive objects are searched too. Unity's GetComponentInParent skips inactive GameObjects
    /// unless includeInactive is passed.
    /// </summary>
    public T GetComponentInParent<T>()
    {
        for (Transform t = transform; t != null; t = t.parent)
            if (t.gameObject.GetComponent<T>() is { } found) return found;
        return default;
    }

    internal override void Release()
    {
        foreach (Transform child in transform.children.ToList()) Destroy(child.gameObject);
        foreach (Component component in components.ToList()) component.Release();
        transform.SetParent(null);
        base.Release();
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

    internal override void Release()
    {
        gameObject.components.Remove(this);
        base.Release();
    }
}

public class Transform : Component, IEnumerable
{
    internal Transform parentTransform;
    internal readonly List<Transform> children = new();
    public Vector3 localPosition { get; set; }
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;
    public Transform parent { get => parentTransform; set => SetParent(value); }
    public Transform GetChild(int index) => children[index];

    /// <summary>
    /// worldPositionStays is ignored. The local position, rotation and scale are kept, so the world
    /// pose changes; Unity, given true, adjusts them to keep the world pose.
    /// </summary>
    public void SetParent(Transform parent, bool worldPositionStays = true)
    {
        parentTransform?.children.Remove(this);
        parentTransform = parent;
        parent?.children.Add(this);
    }

    public Transform Find(string path)
    {
        Transform current = this;
        foreach (string part in path.Split('/'))
            if ((current = current.children.Find(c => c.name == part)) == null) return null;
        return current;
    }

    public Matrix4x4 localToWorldMatrix => (parent == null ? Matrix4x4.identity : parent.localToWorldMatrix) * Matrix4x4.TRS(localPosition, localRotation, localScale);
    public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
    public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
}

public sealed class RectTransform : Transform
{
    public Vector2 anchoredPosition { get; set; }
}

public class Behaviour : Component
{
    public bool enabled { get; set; } = true;
}

public class MonoBehaviour : Behaviour
{
    internal bool awake;

    internal void Awaken()
    {
        if (awake) return;
        awake = true;
        Message("Awake");
    }

    internal override void Release()
    {
        if (awake) Message("OnDestroy");
        base.Release();
    }

    private void Message(string name)
    {
        for (Type type = GetType(); type != typeof(MonoBehaviour); type = type.BaseType!)
            if (type.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly) is { } method)
            {
                method.Invoke(this, null);
                return;
            }
    }
}

public class ScriptableObject : Object
{
    /// <summary>
    /// No Awake message is sent here. Unity calls Awake on a ScriptableObject made by
    /// CreateInstance.
    /// </summary>
    public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true)!;
}
