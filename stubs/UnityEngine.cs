// Stand-in for the Unity engine: objects, components and a frame step, with no rendering.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine;

public class Object : Il2CppObjectBase
{
    public string name { get; set; } = "";

    // Only components of active objects are found, as in the engine.
    public static T[] FindObjectsOfType<T>() where T : Object =>
        GameObject.live.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().ToArray();

    public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

    public static void DontDestroyOnLoad(Object target) { }

    /// <summary>
    /// Destruction is immediate here, so objects and components vanish from lookups at once,
    /// whereas Unity defers Destroy to the end of the current frame.
    /// </summary>
    public static void Destroy(Object target)
    {
        if (target is Component component)
        {
            component.gameObject.components.Remove(component);
            component.WasCollected = true;
            return;
        }
        if (target is not GameObject go) return;
        foreach (var child in GameObject.live.Where(g => g.transform.parent == go.transform).ToList()) Destroy(child);
        foreach (var c in go.components) c.WasCollected = true;
        GameObject.live.Remove(go);
        go.WasCollected = true;
    }
}

public sealed class GameObject : Object
{
    internal static readonly List<GameObject> live = new();
    internal readonly List<Component> components = new();

    public GameObject(string name)
    {
        this.name = name;
        transform = AddComponent<Transform>();
        live.Add(this);
    }

    public Transform transform { get; private set; }
    public bool activeSelf { get; private set; } = true;
    internal bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

    public void SetActive(bool value) => activeSelf = value;

    public T AddComponent<T>() where T : Component
    {
        // Behaviours take the native pointer constructor that Il2CppInterop gives them.
        var withPointer = typeof(T).GetConstructor(new[] { typeof(IntPtr) });
        var component = (T)(withPointer?.Invoke(new object[] { IntPtr.Zero }) ?? Activator.CreateInstance(typeof(T))!);
        component.gameObject = this;
        if (component is Transform replacement && transform != null)
        {
            // A RectTransform takes the place of the plain Transform.
            replacement.parent = transform.parent;
            components.Remove(transform);
            transform = replacement;
        }
        components.Add(component);
        return component;
    }

    public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

    public static GameObject Find(string name) => live.FirstOrDefault(g => g.name == name && g.activeInHierarchy);
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
}

public class Transform : Component
{
    public Transform parent { get; internal set; }
    /// <summary>
    /// worldPositionStays is ignored, as there are no positions to keep; Unity with true adjusts
    /// the local position so the world position is unchanged.
    /// </summary>
    public void SetParent(Transform parent, bool worldPositionStays) => this.parent = parent;
}

public class RectTransform : Transform
{
    public Vector2 anchoredPosition, sizeDelta, anchorMin, anchorMax, pivot;
}

public class Behaviour : Component
{
    public bool enabled { get; set; } = true;
}

public class MonoBehaviour : Behaviour
{
    public MonoBehaviour(IntPtr ptr) { }
}

public class Canvas : Behaviour
{
    public RenderMode renderMode { get; set; }
    public int sortingOrder { get; set; }
}

public enum RenderMode { ScreenSpaceOverlay }

public class Sprite : Object { }

public static class Time
{
    public static float unscaledTime { get; internal set; }
}

// Stand-in only: what the engine does once a frame.
public static class Frame
{
    static readonly Dictionary<Type, MethodInfo> updates = new();

    public static void Step(float seconds = 1f / 60f)
    {
        Time.unscaledTime += seconds;
        foreach (var behaviour in Object.FindObjectsOfType<MonoBehaviour>())
        {
            if (behaviour.WasCollected || !behaviour.enabled) continue;
            var type = behaviour.GetType();
            if (!updates.TryGetValue(type, out var update))
                updates[type] = update = type.GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // As in the engine, one behaviour's exception is logged and the frame goes on.
            try { update?.Invoke(behaviour, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine(e.InnerException); }
        }
        InputSystem.Keyboard.current.EndFrame();
    }
}

public struct Vector2
{
    public float x, y;
    public Vector2(float x, float y) => (this.x, this.y) = (x, y);
    public static Vector2 zero => default;
    public override string ToString() => FormattableString.Invariant($"({x:0.##}, {y:0.##})");
}

public struct Color
{
    public float r, g, b, a;
    public Color(float r, float g, float b, float a = 1f) => (this.r, this.g, this.b, this.a) = (r, g, b, a);
    public static Color white => new(1f, 1f, 1f);
    public override string ToString() => FormattableString.Invariant($"RGBA({r:0.00}, {g:0.00}, {b:0.00}, {a:0.00})");
}
