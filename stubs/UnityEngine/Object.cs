// Stand-in for the Unity engine (UnityEngine): a plain Object base with identity, fake null, cloning and destruction, plus Debug, Time and attributes, for running the plugin without Unity.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    static int nextInstanceId;
    int instanceId = ++nextInstanceId;
    string objectName = "";
    internal bool destroyed;
    internal bool destroyQueued;
    internal int registryIndex = -1;

    public virtual string name
    {
        get => objectName;
        set => objectName = value;
    }

    public int GetInstanceID() => instanceId;

    /// <summary>
    /// Returns only the name, whereas Unity's ToString appends the type in parentheses, such as
    /// "Cube (UnityEngine.GameObject)".
    /// </summary>
    public override string ToString() => name;
    /// <summary>
    /// Uses plain reference equality, so a destroyed object's Equals(null) is false here, while
    /// Unity's Equals goes through the same fake-null comparison as ==.
    /// </summary>
    public override bool Equals(object other) => ReferenceEquals(this, other);
    public override int GetHashCode() => instanceId;

    public static bool operator ==(Object a, Object b)
    {
        // A destroyed object equals null, like Unity's fake null.
        if (a is null) return b is null || b.destroyed;
        if (b is null) return a.destroyed;
        return ReferenceEquals(a, b);
    }

    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object obj) => obj is not null && !obj.destroyed;

    public static T Instantiate<T>(T original) where T : Object
    {
        return Clone(original, null, false, false, default, default);
    }

    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
    {
        return Clone(original, parent, worldPositionStays, false, default, default);
    }

    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
    {
        return Clone(original, null, false, true, position, rotation);
    }

    // Takes effect when the engine next flushes: at the end of the current or next frame.
    public static void Destroy(Object obj)
    {
        if (!obj || obj.destroyQueued) return;
        obj.destroyQueued = true;
        Engine.QueueDestroy(obj);
    }

    public static void DontDestroyOnLoad(Object target)
    {
        GameObject gameObject = target as GameObject ?? (target as Component)?.gameObject;
        if (gameObject) gameObject.transform.root.gameObject.persistent = true;
    }

    // Copy of a non-hierarchy object (mesh, material, texture); subclasses copy their own arrays.
    internal virtual Object CloneObject()
    {
        var copy = (Object)MemberwiseClone();
        copy.instanceId = ++nextInstanceId;
        copy.destroyed = false;
        copy.destroyQueued = false;
        copy.registryIndex = -1;
        return copy;
    }

    static T Clone<T>(T original, Transform parent, bool worldPositionStays, bool placed,
        Vector3 position, Quaternion rotation) where T : Object
    {
        if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
        if (!parent) parent = null;
        GameObject source = original as GameObject ?? (original as Component)?.gameObject;
        if (source is null)
        {
            Object copy = original.CloneObject();
            copy.name = original.name + "(Clone)";
            return (T)copy;
        }
        // First build the whole copy, then fill fields (so references inside it can be remapped),
        // then place it and wake it.
        var map = new Dictionary<Object, Object>();
        GameObject clone = GameObject.CloneTree(source, map);
        foreach (KeyValuePair<Object, Object> pair in map)
        {
            if (pair.Key is Component component && !(component is Transform))
            {
                foreach (FieldInfo field in CopyPlan(component.GetType()))
                {
                    field.SetValue(pair.Value, Remap(field.GetValue(component), map));
                }
            }
        }
        clone.name = source.name + "(Clone)";
        Transform from = source.transform, to = clone.transform;
        if (parent is not null) to.Link(parent);
        if (placed)
        {
            to.SetPositionAndRotation(position, rotation);
        }
        else if (parent is null || worldPositionStays)
        {
            to.SetPositionAndRotation(from.position, from.rotation);
            if (parent is not null) to.localScale = Transform.Divide(from.lossyScale, parent.lossyScale);
        }
        Engine.SyncTree(clone);
        return (T)map[original];
    }

    static readonly Dictionary<Type, FieldInfo[]> copyPlans = new Dictionary<Type, FieldInfo[]>();

    // Fields copied by Instantiate. Engine types: all their own state except [NonSerialized].
    // User types: public or [SerializeField] fields, not [NonSerialized] and not readonly.
    static FieldInfo[] CopyPlan(Type type)
    {
        if (copyPlans.TryGetValue(type, out FieldInfo[] plan)) return plan;
        var fields = new List<FieldInfo>();
        for (Type t = type; t != null && t != typeof(Component); t = t.BaseType)
        {
            if (t == typeof(MonoBehaviour) || t == typeof(Transform)) continue;
            bool user = t.Assembly != typeof(Object).Assembly;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            foreach (FieldInfo field in t.GetFields(flags))
            {
                if ((field.Attributes & FieldAttributes.NotSerialized) != 0) continue;
                if (user && (field.IsInitOnly || !(field.IsPublic || field.IsDefined(typeof(SerializeField), false)))) continue;
                fields.Add(field);
            }
        }
        return copyPlans[type] = fields.ToArray();
    }

    // Objects inside the copied hierarchy map to their copies; arrays and List<T> are copied
    // element by element; everything else is shared.
    static object Remap(object value, Dictionary<Object, Object> map)
    {
        switch (value)
        {
            case Object obj:
                return map.TryGetValue(obj, out Object copy) ? copy : obj;
            case Array array when array.Rank == 1:
                var arrayCopy = (Array)array.Clone();
                if (!array.GetType().GetElementType().IsValueType)
                {
                    for (int i = 0; i < arrayCopy.Length; i++) arrayCopy.SetValue(Remap(arrayCopy.GetValue(i), map), i);
                }
                return arrayCopy;
            case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                var listCopy = (IList)Activator.CreateInstance(value.GetType(), list.Count);
                foreach (object item in list) listCopy.Add(Remap(item, map));
                return listCopy;
            default:
                // Any other reference, such as an instance of a plain [Serializable] class or a
                // Dictionary, is shared between original and copy, whereas Unity deep-copies
                // serializable classes by value and leaves non-serializable fields out of the
                // copy.
                return value;
        }
    }
}

public static class Debug
{
    /// <summary>
    /// Writes to the process console rather than Unity's log and console window; LogError goes to
    /// standard error with an "Error: " prefix instead of being logged as an error entry.
    /// </summary>
    public static void Log(object message) => Console.WriteLine(message ?? "Null");
    public static void LogError(object message) => Console.Error.WriteLine("Error: " + (message ?? "Null"));
    public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
}

public static class Time
{
    public static float time { get; internal set; }
    public static float deltaTime { get; internal set; }
    public static float unscaledTime { get; internal set; }
    public static int frameCount { get; internal set; }
}

[AttributeUsage(AttributeTargets.Field)]
public sealed class SerializeField : Attribute
{
}
