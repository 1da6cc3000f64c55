// Stand-in for the game's engine (Unity): objects and components, the methods the engine calls on
// them by name, and the clock. No scene, hierarchy, rendering or frame loop: the host runs frames.
namespace UnityEngine;

using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

public class Object
{
    private bool destroyed;
    public string name { get; set; } = "";

    /// <summary>
    /// False for null and for a destroyed object.
    /// </summary>
    public static implicit operator bool(Object? value) => value is not null && !value.destroyed;

    public static void Destroy(Object? value)
    {
        if (!value) return;
        value!.destroyed = true;
        if (value is GameObject gameObject) foreach (var component in gameObject.Components) Destroy(component);
        else if (value is MonoBehaviour) value.Call("OnDestroy");
    }

    /// <summary>
    /// Runs a message method such as Awake or Update, which may be private, if the class has one.
    /// </summary>
    internal void Call(string method) =>
        this.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, [])?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
}

public class Component : Object
{
    private bool awake;
    public GameObject gameObject { get; internal set; } = null!;
    public T? GetComponent<T>() => this.gameObject.Components.OfType<T>().FirstOrDefault();
    /// <summary>
    /// Objects have no parents here, so the search ends at the component's own object.
    /// </summary>
    public T? GetComponentInParent<T>() => this.GetComponent<T>();

    internal void Wake()
    {
        if (this.awake) return;
        this.awake = true;
        this.Call("Awake");
    }
}

public class MonoBehaviour : Component
{
}

public sealed class GameObject : Object
{
    internal readonly List<Component> Components = [];
    public GameObject(string name) => this.name = name;
    public bool activeSelf { get; private set; } = true;

    /// <summary>
    /// Awake runs at once on an active object; on an inactive one, when it is first activated.
    /// </summary>
    public T AddComponent<T>() where T : Component, new()
    {
        var component = new T { gameObject = this, name = this.name };
        this.Components.Add(component);
        if (this.activeSelf) component.Wake();
        return component;
    }

    public void SetActive(bool value)
    {
        this.activeSelf = value;
        if (value) foreach (var component in this.Components.ToArray()) component.Wake();
    }

    /// <summary>
    /// Calls the named method on every live component of this object.
    /// </summary>
    public void SendMessage(string method)
    {
        foreach (var component in this.Components.ToArray()) if (component) component.Call(method);
    }
}

public static class Time
{
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    public static float unscaledTime => (float)Clock.Elapsed.TotalSeconds;
}
