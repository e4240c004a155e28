// Stand-in for the Unity engine (UnityEngine): a plain Transform hierarchy with real local/world pose maths for running the plugin without Unity.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

public class Transform : Component, IEnumerable
{
    internal Transform parentValue;
    internal readonly List<Transform> children = new List<Transform>();
    Vector3 localPositionValue;
    Quaternion localRotationValue = Quaternion.identity;
    Vector3 localScaleValue = Vector3.one;

    internal Transform()
    {
    }

    public Transform parent
    {
        get => parentValue;
        set => SetParent(value, true);
    }

    public Transform root
    {
        get
        {
            Transform t = this;
            while (t.parentValue is not null) t = t.parentValue;
            return t;
        }
    }

    /// <summary>
    /// Enumerates a copy of the child list, so a child that is moved away during the loop is still
    /// visited. Unity's enumerator walks the live children by index.
    /// </summary>
    public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

    public void SetParent(Transform parent, bool worldPositionStays)
    {
        if (!parent) parent = null;
        if (ReferenceEquals(parent, parentValue)) return;
        for (Transform t = parent; t is not null; t = t.parentValue)
        {
            if (ReferenceEquals(t, this))
            {
                Debug.LogError("SetParent: cannot make " + name + " a child of its own descendant.");
                return;
            }
        }
        bool wasActive = gameObject.activeInHierarchy;
        Vector3 worldPosition = position, worldScale = lossyScale;
        Quaternion worldRotation = rotation;
        GameObject oldRoot = root.gameObject;
        Link(parent);
        if (parent is null) gameObject.persistent = oldRoot.persistent;
        if (worldPositionStays)
        {
            localScaleValue = parent is null ? worldScale : Divide(worldScale, parent.lossyScale);
            SetPositionAndRotation(worldPosition, worldRotation);
        }
        if (wasActive != gameObject.activeInHierarchy) Engine.SyncTree(gameObject);
    }

    public Transform Find(string n)
    {
        Transform current = this;
        foreach (string part in n.Split('/'))
        {
            Transform next = null;
            foreach (Transform child in current.children)
            {
                if (child.name == part)
                {
                    next = child;
                    break;
                }
            }
            if (next is null) return null;
            current = next;
        }
        return current;
    }

    public bool IsChildOf(Transform parent)
    {
        for (Transform t = this; t is not null; t = t.parentValue)
        {
            if (ReferenceEquals(t, parent)) return true;
        }
        return false;
    }

    public Vector3 localPosition
    {
        get => localPositionValue;
        set => localPositionValue = value;
    }

    public Quaternion localRotation
    {
        get => localRotationValue;
        set => localRotationValue = Quaternion.Normalized(value);
    }

    public Vector3 localScale
    {
        get => localScaleValue;
        set => localScaleValue = value;
    }

    public Vector3 position
    {
        get => parentValue is null ? localPositionValue : parentValue.localToWorldMatrix.MultiplyPoint3x4(localPositionValue);
        set => localPositionValue = parentValue is null ? value : parentValue.worldToLocalMatrix.MultiplyPoint3x4(value);
    }

    public Quaternion rotation
    {
        get => parentValue is null ? localRotationValue : parentValue.rotation * localRotationValue;
        set => localRotation = parentValue is null ? value : Quaternion.Inverse(parentValue.rotation) * value;
    }

    /// <summary>
    /// Multiplies scales component by component and ignores the rotations of parents, while Unity
    /// folds rotated, non-uniformly scaled parents into an approximate lossy scale.
    /// </summary>
    public Vector3 lossyScale => parentValue is null ? localScaleValue : Vector3.Scale(parentValue.lossyScale, localScaleValue);

    public Vector3 eulerAngles
    {
        get => rotation.eulerAngles;
        set => rotation = Quaternion.Euler(value);
    }

    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 up => rotation * Vector3.up;
    public Vector3 right => rotation * Vector3.right;

    public Matrix4x4 localToWorldMatrix
    {
        get
        {
            Matrix4x4 local = Matrix4x4.TRS(localPositionValue, localRotationValue, localScaleValue);
            return parentValue is null ? local : parentValue.localToWorldMatrix * local;
        }
    }

    public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
    {
        this.position = position;
        this.rotation = rotation;
    }

    public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);
    public Vector3 InverseTransformPoint(Vector3 position) => worldToLocalMatrix.MultiplyPoint3x4(position);
    public Vector3 InverseTransformVector(Vector3 vector) => worldToLocalMatrix.MultiplyVector(vector);

    // Moves this transform under parent without keeping the pose or waking anything.
    internal void Link(Transform parent)
    {
        parentValue?.children.Remove(this);
        parentValue = parent;
        parent?.children.Add(this);
    }

    internal void CopyPose(Transform source)
    {
        localPositionValue = source.localPositionValue;
        localRotationValue = source.localRotationValue;
        localScaleValue = source.localScaleValue;
    }

    internal static Vector3 Divide(Vector3 a, Vector3 b)
    {
        return new Vector3(b.x != 0f ? a.x / b.x : 0f, b.y != 0f ? a.y / b.y : 0f, b.z != 0f ? a.z / b.z : 0f);
    }
}
