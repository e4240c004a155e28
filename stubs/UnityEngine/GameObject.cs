// Stand-in for the Unity engine (UnityEngine): plain GameObjects, components, behaviours, coroutines and the frame loop for running the plugin without Unity.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

public sealed class GameObject : Object
{
    internal readonly List<Component> components = new List<Component>();
    internal bool activeSelfValue = true;
    // Scene membership; only a root's flag counts (set by DontDestroyOnLoad).
    internal bool persistent;
    readonly Transform transformValue;

    public GameObject() : this("New Game Object")
    {
    }

    public GameObject(string name)
    {
        this.name = name;
        transformValue = new Transform();
        Attach(transformValue);
        Engine.GameObjects.Add(this);
    }

    public Transform transform => transformValue;
    /// <summary>
    /// Any integer is stored; Unity only takes layers 0 to 31 and reports an error for others.
    /// </summary>
    public int layer { get; set; }
    /// <summary>
    /// Any string is accepted as a tag, and CompareTag below just compares strings; Unity throws
    /// when a tag that is not defined in the project is set.
    /// </summary>
    public string tag { get; set; } = "Untagged";
    public bool activeSelf => activeSelfValue;

    public bool activeInHierarchy
    {
        get
        {
            for (Transform t = transformValue; t is not null; t = t.parentValue)
            {
                if (!t.gameObject.activeSelfValue) return false;
            }
            return true;
        }
    }

    public bool CompareTag(string tag) => this.tag == tag;

    public void SetActive(bool value)
    {
        if (activeSelfValue == value) return;
        bool wasActive = activeInHierarchy;
        activeSelfValue = value;
        if (wasActive != activeInHierarchy) Engine.SyncTree(this);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type componentType)
    {
        // A destroyed GameObject quietly returns null here, while Unity throws a
        // MissingReferenceException for a call on a destroyed object.
        if (destroyed) return null;
        if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract
            || componentType == typeof(Transform))
        {
            Debug.LogError("AddComponent: cannot add " + componentType + " to " + name);
            return null;
        }
        var component = (Component)Activator.CreateInstance(componentType, true);
        Attach(component);
        if (component is MonoBehaviour behaviour) behaviour.SyncState();
        return component;
    }

    public T GetComponent<T>()
    {
        foreach (Component component in components)
        {
            if (component is T match) return match;
        }
        return default;
    }

    public T GetComponentInParent<T>(bool includeInactive)
    {
        for (Transform t = transformValue; t is not null; t = t.parentValue)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
            T match = t.gameObject.GetComponent<T>();
            if (match != null) return match;
        }
        return default;
    }

    public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

    public T GetComponentInChildren<T>(bool includeInactive)
    {
        foreach (GameObject gameObject in Subtree(includeInactive))
        {
            T match = gameObject.GetComponent<T>();
            if (match != null) return match;
        }
        return default;
    }

    public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

    public T[] GetComponentsInChildren<T>(bool includeInactive)
    {
        var result = new List<T>();
        foreach (GameObject gameObject in Subtree(includeInactive))
        {
            foreach (Component component in gameObject.components)
            {
                if (component is T match) result.Add(match);
            }
        }
        return result.ToArray();
    }

    /// <summary>
    /// Only the object's own name is matched; Unity also accepts a path made of a parent name, a
    /// slash and a child name, and then searches down that hierarchy.
    /// </summary>
    public static GameObject Find(string name)
    {
        foreach (GameObject gameObject in Engine.GameObjects.Items)
        {
            if (gameObject is not null && gameObject.name == name && gameObject.activeInHierarchy) return gameObject;
        }
        return null;
    }

    internal void Attach(Component component)
    {
        component.gameObjectValue = this;
        components.Add(component);
        component.OnAttach();
    }

    // This object and its descendants, parents before children, in child order. Without
    // includeInactive only objects active in hierarchy.
    internal List<GameObject> Subtree(bool includeInactive)
    {
        var list = new List<GameObject>();
        if (includeInactive || activeInHierarchy) Collect(this, list, includeInactive);
        return list;
    }

    static void Collect(GameObject gameObject, List<GameObject> list, bool includeInactive)
    {
        list.Add(gameObject);
        foreach (Transform child in gameObject.transformValue.children)
        {
            if (includeInactive || child.gameObject.activeSelfValue) Collect(child.gameObject, list, includeInactive);
        }
    }

    // Copies the hierarchy's objects, transforms and (empty) components without waking anything.
    internal static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
    {
        var clone = new GameObject(source.name)
        {
            layer = source.layer,
            tag = source.tag,
            activeSelfValue = source.activeSelfValue
        };
        map[source] = clone;
        map[source.transformValue] = clone.transformValue;
        clone.transformValue.CopyPose(source.transformValue);
        foreach (Component component in source.components)
        {
            if (component is Transform || component.destroyed) continue;
            var copy = (Component)Activator.CreateInstance(component.GetType(), true);
            clone.Attach(copy);
            map[component] = copy;
        }
        foreach (Transform child in source.transformValue.children)
        {
            CloneTree(child.gameObject, map).transformValue.Link(clone.transformValue);
        }
        return clone;
    }
}

public class Component : Object
{
    internal GameObject gameObjectValue;

    public GameObject gameObject => gameObjectValue;
    public Transform transform => gameObjectValue?.transform;

    public override string name
    {
        get => gameObjectValue is null ? base.name : gameObjectValue.name;
        set
        {
            if (gameObjectValue is null) base.name = value;
            else gameObjectValue.name = value;
        }
    }

    public T GetComponent<T>() => gameObjectValue.GetComponent<T>();
    public T GetComponentInParent<T>() => gameObjectValue.GetComponentInParent<T>(false);
    public T GetComponentInChildren<T>() => gameObjectValue.GetComponentInChildren<T>(false);
    public T GetComponentInChildren<T>(bool includeInactive) => gameObjectValue.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>() => gameObjectValue.GetComponentsInChildren<T>(false);
    public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObjectValue.GetComponentsInChildren<T>(includeInactive);

    // Called when the component joins a GameObject and after it is destroyed.
    internal virtual void OnAttach()
    {
    }

    internal virtual void OnDetach()
    {
    }
}

public class Behaviour : Component
{
    bool enabledValue = true;

    public bool enabled
    {
        get => enabledValue;
        set
        {
            if (enabledValue == value) return;
            enabledValue = value;
            SyncState();
        }
    }

    public bool isActiveAndEnabled => IsLive;

    internal virtual bool IsLive => enabledValue && gameObjectValue is not null && gameObjectValue.activeInHierarchy;

    internal virtual void SyncState()
    {
    }
}

public class MonoBehaviour : Behaviour
{
    internal bool awakened;
    internal bool started;
    // True between OnEnable and OnDisable.
    internal bool live;
    internal List<Coroutine> coroutines;
    MessageTable table;

    internal MessageTable Messages => table ??= MessageTable.For(GetType());
    internal override bool IsLive => live;

    public Coroutine StartCoroutine(IEnumerator routine)
    {
        if (routine == null) throw new NullReferenceException("routine is null");
        if (!gameObject.activeInHierarchy)
        {
            Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
            return null;
        }
        var coroutine = new Coroutine(this, routine);
        (coroutines ??= new List<Coroutine>()).Add(coroutine);
        Engine.Coroutines.Add(coroutine);
        Engine.Step(coroutine);
        return coroutine;
    }

    public void StopAllCoroutines()
    {
        if (coroutines == null) return;
        foreach (Coroutine coroutine in coroutines.ToArray()) coroutine.Finish();
    }

    internal override void OnAttach() => Engine.Behaviours.Add(this);
    internal override void OnDetach() => Engine.Behaviours.Remove(this);

    // Brings the messages in line with the current state: Awake once when first active in
    // hierarchy, then OnEnable/OnDisable as active-and-enabled changes.
    internal override void SyncState()
    {
        if (destroyed || gameObjectValue is null) return;
        bool active = gameObjectValue.activeInHierarchy;
        if (active && !awakened)
        {
            awakened = true;
            Send(Messages.Awake);
            if (destroyed) return;
            active = gameObjectValue.activeInHierarchy;
        }
        bool wanted = active && enabled;
        if (wanted && !live)
        {
            live = true;
            Send(Messages.OnEnable);
        }
        else if (!wanted && live)
        {
            live = false;
            Send(Messages.OnDisable);
        }
        if (!gameObjectValue.activeInHierarchy) StopAllCoroutines();
    }

    // Calls a message; an exception is printed and swallowed, like Unity. Calls go through a
    // delegate (the method's entry point), so a Harmony patch applied later is always honoured.
    internal object Send(MethodInfo method)
    {
        if (method is null) return null;
        try
        {
            if (method.ReturnType == typeof(void))
            {
                ((Action)Delegate.CreateDelegate(typeof(Action), this, method))();
                return null;
            }
            if (typeof(IEnumerator).IsAssignableFrom(method.ReturnType))
            {
                return ((Func<IEnumerator>)Delegate.CreateDelegate(typeof(Func<IEnumerator>), this, method))();
            }
            return method.Invoke(this, null);
        }
        catch (Exception exception)
        {
            Debug.LogException(exception is TargetInvocationException wrapped ? wrapped.InnerException : exception);
            return null;
        }
    }
}

internal sealed class MessageTable
{
    static readonly Dictionary<Type, MessageTable> cache = new Dictionary<Type, MessageTable>();
    /// <summary>
    /// Only these seven messages are ever looked up, so FixedUpdate, OnGUI and other Unity messages
    /// are never sent to a behaviour here.
    /// </summary>
    internal MethodInfo Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy;

    internal static MessageTable For(Type type)
    {
        if (cache.TryGetValue(type, out MessageTable table)) return table;
        return cache[type] = new MessageTable
        {
            Awake = Find(type, "Awake"),
            OnEnable = Find(type, "OnEnable"),
            Start = Find(type, "Start"),
            Update = Find(type, "Update"),
            LateUpdate = Find(type, "LateUpdate"),
            OnDisable = Find(type, "OnDisable"),
            OnDestroy = Find(type, "OnDestroy")
        };
    }

    static MethodInfo Find(Type type, string name)
    {
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
        {
            MethodInfo method = t.GetMethod(name, flags, null, Type.EmptyTypes, null);
            if (method != null) return method;
        }
        return null;
    }
}

public class YieldInstruction
{
}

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
    internal readonly MonoBehaviour owner;
    internal readonly IEnumerator routine;
    internal bool done;
    internal float resumeTime;
    internal Coroutine waitingFor;
    internal int steppedFrame;

    internal Coroutine(MonoBehaviour owner, IEnumerator routine)
    {
        this.owner = owner;
        this.routine = routine;
    }

    internal void Finish()
    {
        done = true;
        owner.coroutines?.Remove(this);
    }
}

public static class Engine
{
    internal static readonly Registry<GameObject> GameObjects = new Registry<GameObject>();
    internal static readonly Registry<MonoBehaviour> Behaviours = new Registry<MonoBehaviour>();
    internal static readonly Registry<Collider> Colliders = new Registry<Collider>();
    internal static readonly Registry<ParticleSystem> ParticleSystems = new Registry<ParticleSystem>();
    internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
    static readonly List<Object> pendingDestroy = new List<Object>();

    // Runs one frame: Start (once), Update, coroutines, particles, LateUpdate, then pending Destroys.
    public static void RunFrame(float deltaTime)
    {
        Time.deltaTime = deltaTime;
        Time.time += deltaTime;
        Time.unscaledTime += deltaTime;
        Time.frameCount++;
        List<MonoBehaviour> behaviours = Behaviours.Snapshot();
        foreach (MonoBehaviour behaviour in behaviours)
        {
            if (!behaviour.live || behaviour.started) continue;
            behaviour.started = true;
            if (behaviour.Send(behaviour.Messages.Start) is IEnumerator routine) behaviour.StartCoroutine(routine);
        }
        foreach (MonoBehaviour behaviour in behaviours)
        {
            if (behaviour.live && behaviour.started) behaviour.Send(behaviour.Messages.Update);
        }
        foreach (Coroutine coroutine in Coroutines.ToArray())
        {
            if (coroutine.done || coroutine.steppedFrame == Time.frameCount || Time.time < coroutine.resumeTime) continue;
            if (coroutine.waitingFor is not null && !coroutine.waitingFor.done) continue;
            Step(coroutine);
        }
        Coroutines.RemoveAll(coroutine => coroutine.done);
        foreach (ParticleSystem system in ParticleSystems.Snapshot()) system.Advance(deltaTime);
        foreach (MonoBehaviour behaviour in behaviours)
        {
            if (behaviour.live && behaviour.started) behaviour.Send(behaviour.Messages.LateUpdate);
        }
        FlushDestroyed();
    }

    // A scene change: destroys every root object that was not marked DontDestroyOnLoad.
    public static void UnloadScene()
    {
        foreach (GameObject gameObject in GameObjects.Snapshot())
        {
            if (!gameObject.destroyed && gameObject.transform.parentValue is null && !gameObject.persistent) DestroyNow(gameObject);
        }
    }

    public static void FlushDestroyed()
    {
        for (int i = 0; i < pendingDestroy.Count; i++) DestroyNow(pendingDestroy[i]);
        pendingDestroy.Clear();
    }

    internal static void QueueDestroy(Object obj) => pendingDestroy.Add(obj);

    internal static void DestroyNow(Object obj)
    {
        if (obj is null || obj.destroyed) return;
        switch (obj)
        {
            case GameObject gameObject:
                DestroyGameObject(gameObject);
                break;
            case Transform:
                obj.destroyQueued = false;
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                break;
            case Component component:
                if (component is MonoBehaviour behaviour) Retire(behaviour);
                component.gameObjectValue?.components.Remove(component);
                MarkDestroyed(component);
                break;
            default:
                obj.destroyed = true;
                break;
        }
    }

    static void DestroyGameObject(GameObject root)
    {
        // Like Unity: the hierarchy is disabled first, then every awakened behaviour gets OnDestroy.
        List<GameObject> tree = root.Subtree(true);
        foreach (GameObject gameObject in tree)
        {
            foreach (Component component in gameObject.components.ToArray())
            {
                if (component is MonoBehaviour behaviour && behaviour.live)
                {
                    behaviour.live = false;
                    behaviour.Send(behaviour.Messages.OnDisable);
                }
            }
        }
        root.transform.Link(null);
        foreach (GameObject gameObject in tree)
        {
            foreach (Component component in gameObject.components.ToArray())
            {
                if (component is MonoBehaviour behaviour && !behaviour.destroyed) Retire(behaviour);
            }
        }
        foreach (GameObject gameObject in root.Subtree(true))
        {
            foreach (Component component in gameObject.components) MarkDestroyed(component);
            gameObject.destroyed = true;
            GameObjects.Remove(gameObject);
        }
    }

    // OnDisable (if still enabled), stop coroutines, OnDestroy (if awakened).
    static void Retire(MonoBehaviour behaviour)
    {
        if (behaviour.live)
        {
            behaviour.live = false;
            behaviour.Send(behaviour.Messages.OnDisable);
        }
        behaviour.StopAllCoroutines();
        if (behaviour.awakened) behaviour.Send(behaviour.Messages.OnDestroy);
    }

    static void MarkDestroyed(Component component)
    {
        component.destroyed = true;
        component.OnDetach();
    }

    // Re-checks Awake/OnEnable/OnDisable for every behaviour below root, parents first.
    internal static void SyncTree(GameObject root)
    {
        if (root.destroyed) return;
        foreach (GameObject gameObject in root.Subtree(true))
        {
            foreach (Component component in gameObject.components.ToArray())
            {
                if (component is MonoBehaviour behaviour && ReferenceEquals(behaviour.gameObjectValue, gameObject)) behaviour.SyncState();
            }
        }
    }

    // Runs a coroutine to its next yield and records what it waits for.
    internal static void Step(Coroutine coroutine)
    {
        coroutine.steppedFrame = Time.frameCount;
        coroutine.waitingFor = null;
        coroutine.resumeTime = float.NegativeInfinity;
        bool more;
        try
        {
            more = coroutine.routine.MoveNext();
        }
        catch (Exception exception)
        {
            Debug.LogException(exception);
            more = false;
        }
        if (coroutine.done) return;
        if (!more)
        {
            coroutine.Finish();
            // Whoever waited on this coroutine goes on in the same frame.
            foreach (Coroutine waiter in Coroutines.ToArray())
            {
                if (ReferenceEquals(waiter.waitingFor, coroutine) && !waiter.done) Step(waiter);
            }
            return;
        }
        switch (coroutine.routine.Current)
        {
            case WaitForSeconds wait:
                coroutine.resumeTime = Time.time + wait.seconds;
                break;
            case Coroutine other:
                coroutine.waitingFor = other;
                break;
            case IEnumerator nested:
                coroutine.waitingFor = coroutine.owner.StartCoroutine(nested);
                break;
        }
    }
}

// Live objects of one kind in creation order; removal leaves a hole until the next compaction.
internal sealed class Registry<T> where T : Object
{
    readonly List<T> items = new List<T>();
    int holes;

    // May contain nulls.
    internal List<T> Items => items;

    internal void Add(T item)
    {
        item.registryIndex = items.Count;
        items.Add(item);
    }

    internal void Remove(T item)
    {
        int index = item.registryIndex;
        if (index < 0 || index >= items.Count || !ReferenceEquals(items[index], item)) return;
        items[index] = null;
        item.registryIndex = -1;
        if (++holes > 64 && holes > items.Count / 2)
        {
            items.RemoveAll(x => x is null);
            for (int i = 0; i < items.Count; i++) items[i].registryIndex = i;
            holes = 0;
        }
    }

    internal List<T> Snapshot()
    {
        var list = new List<T>(items.Count - holes);
        foreach (T item in items)
        {
            if (item is not null) list.Add(item);
        }
        return list;
    }
}
