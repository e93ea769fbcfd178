// Stand-in for UnityEngine's core module (the game's engine, which can't be had here): objects
// and components, transforms with rect geometry, canvases, and the screen, cursor and keyboard.
// Plain: no rotation, every pivot at the centre, every GameObject has a RectTransform, and every
// canvas is an overlay, where a world point is a screen point. Destroy takes effect at once and
// unregisters the object; a reference to it still reads as not null.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.UI;

namespace UnityEngine;

public class Object : Il2CppObjectBase
{
    internal static readonly List<Object> Live = new List<Object>();
    private string _name = "";

    protected Object() { Live.Add(this); }

    public virtual string name { get => _name; set => _name = value; }

    /// <summary>
    /// Inactive GameObjects and their components are returned too, unlike Unity, which returns only
    /// active objects. Callers must check activeInHierarchy themselves.
    /// </summary>
    public static Object[] FindObjectsOfType(Il2CppSystem.Type type) =>
        Live.Where(type.SystemType.IsInstanceOfType).ToArray();

    /// <summary>
    /// A Component passed here fails the cast and throws, whereas Unity keeps the component's
    /// GameObject. Kept on a child has no effect, since UnloadScene looks only at roots.
    /// </summary>
    public static void DontDestroyOnLoad(Object o) => ((GameObject)o).Kept = true;

    public static void DestroyImmediate(Object o) => Destroy(o);

    public static void Destroy(Object o)
    {
        // A Transform is removed like any other component here, which leaves its GameObject
        // without Components[0]. Unity refuses to destroy a Transform.
        if (o is Component c)
        {
            c.gameObject.Components.Remove(c);
            c.Gone();
            return;
        }
        var go = (GameObject)o;
        go.transform.MoveUnder(null);
        foreach (var g in go.GetComponentsInChildren<Transform>(true)) g.gameObject.Gone();
    }

    // Every root GameObject not kept by DontDestroyOnLoad goes with the scene.
    internal static void UnloadScene()
    {
        foreach (var g in Live.OfType<GameObject>().Where(g => g.transform.parent == null && !g.Kept).ToList()) Destroy(g);
    }

    internal virtual void Gone() => Live.Remove(this);

    // A copy of the tree: GameObjects, transforms and components. References inside the tree point
    // at the copies afterwards; references out of it stay.
    public static GameObject Instantiate(GameObject original, Transform parent)
    {
        var twins = new Dictionary<Object, Object>();
        var copy = Copy(original, parent, twins);
        foreach (var c in twins.Values.OfType<Component>())
            for (var t = c.GetType(); t != null; t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (f.GetValue(c) is Object o && twins.TryGetValue(o, out var twin)) f.SetValue(c, twin);
        return copy;
    }

    private static GameObject Copy(GameObject src, Transform parent, Dictionary<Object, Object> twins)
    {
        var go = new GameObject(src.name);
        go.SetActive(src.activeSelf);
        var rt = (RectTransform)go.transform;
        var from = (RectTransform)src.transform;
        rt.MoveUnder(parent);
        rt.localPosition = from.localPosition;
        rt.localScale = from.localScale;
        rt.sizeDelta = from.sizeDelta;
        rt.anchorMin = from.anchorMin;
        rt.anchorMax = from.anchorMax;
        twins[src] = go;
        twins[from] = rt;
        foreach (var c in src.Components.Skip(1))
        {
            var twin = (Component)c.MemberwiseClone();
            Live.Add(twin);
            go.Components.Add(twin);
            twins[c] = twin;
        }
        for (int i = 0; i < from.childCount; i++) Copy(from.GetChild(i).gameObject, rt, twins);
        return go;
    }
}

public sealed class GameObject : Object
{
    internal readonly List<Component> Components = new List<Component>();
    internal bool Kept;
    private bool _active = true;

    public GameObject(string name)
    {
        this.name = name;
        AddComponent<RectTransform>();
    }

    public Transform transform => (Transform)Components[0];

    public bool activeSelf => _active;

    public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

    public void SetActive(bool value) => _active = value;

    internal override void Gone()
    {
        base.Gone();
        foreach (var c in Components) c.Gone();
    }

    public T AddComponent<T>() where T : Component, new()
    {
        var c = new T { gameObject = this };
        Components.Add(c);
        return c;
    }

    public T GetComponent<T>() where T : class => Components.OfType<T>().FirstOrDefault();

    public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
    {
        var found = new List<T>();
        Collect(found, includeInactive);
        return found.ToArray();
    }

    private void Collect<T>(List<T> found, bool includeInactive) where T : class
    {
        if (!includeInactive && !activeInHierarchy) return;
        found.AddRange(Components.OfType<T>());
        for (int i = 0; i < transform.childCount; i++) transform.GetChild(i).gameObject.Collect(found, includeInactive);
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }

    public Transform transform => gameObject.transform;

    public override string name { get => gameObject.name; set => gameObject.name = value; }

    public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

    public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class => gameObject.GetComponentsInChildren<T>(includeInactive);

    public T GetComponentInChildren<T>(bool includeInactive) where T : class => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

    public T GetComponentInParent<T>() where T : class
    {
        for (var t = transform; t != null; t = t.parent)
            if (t.GetComponent<T>() is T c) return c;
        return null;
    }
}

public class Behaviour : Component
{
    public bool enabled { get; set; } = true;
}

public class MonoBehaviour : Behaviour { }

public class Transform : Component
{
    private readonly List<Transform> _children = new List<Transform>();

    public Transform parent { get; private set; }

    public Vector3 localPosition { get; set; }

    public Vector3 localScale { get; set; } = Vector3.one;

    public int childCount => _children.Count;

    public Transform GetChild(int index) => _children[index];

    internal void MoveUnder(Transform newParent)
    {
        parent?._children.Remove(this);
        parent = newParent;
        newParent?._children.Add(this);
    }

    public Transform Find(string path)
    {
        var t = this;
        foreach (var part in path.Split('/')) t = t?._children.FirstOrDefault(c => c.name == part);
        return t;
    }

    public Vector3 position
    {
        get => parent != null ? parent.TransformPoint(localPosition) : localPosition;
        set => localPosition = parent != null ? parent.InverseTransformPoint(value) : value;
    }

    public Vector3 TransformVector(Vector3 v)
    {
        v = new Vector3(v.x * localScale.x, v.y * localScale.y, v.z * localScale.z);
        return parent != null ? parent.TransformVector(v) : v;
    }

    public Vector3 TransformPoint(Vector3 p) => position + TransformVector(p);

    public Vector3 InverseTransformPoint(Vector3 p)
    {
        var v = (parent != null ? parent.InverseTransformPoint(p) : p) - localPosition;
        return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
    }
}

public class RectTransform : Transform
{
    public enum Axis { Horizontal, Vertical }

    public Vector2 sizeDelta { get; set; }

    public Vector2 anchorMin { get; set; }

    public Vector2 anchorMax { get; set; }

    /// <summary>
    /// This is just localPosition here, since anchors are ignored. In Unity it is measured from the
    /// anchor reference point and equals localPosition only when the anchors sit at the parent's
    /// centre.
    /// </summary>
    public Vector2 anchoredPosition
    {
        get => localPosition;
        set => localPosition = new Vector3(value.x, value.y, localPosition.z);
    }

    /// <summary>
    /// Only sizeDelta gives the size here, and anchorMin and anchorMax never affect it. In Unity,
    /// rect size is sizeDelta plus the anchors' spread over the parent.
    /// </summary>
    public Rect rect => new Rect(-sizeDelta.x / 2f, -sizeDelta.y / 2f, sizeDelta.x, sizeDelta.y);

    public void SetSizeWithCurrentAnchors(Axis axis, float size) =>
        sizeDelta = axis == Axis.Horizontal ? new Vector2(size, sizeDelta.y) : new Vector2(sizeDelta.x, size);

    // Bottom-left, top-left, top-right, bottom-right.
    public void GetWorldCorners(Il2CppStructArray<Vector3> corners)
    {
        var r = rect;
        corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
        corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
        corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
        corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
    }
}

public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

public class Canvas : Behaviour
{
    public RenderMode renderMode { get; set; }

    public int sortingOrder { get; set; }

    public Camera worldCamera { get; set; }

    // Taken from the canvas's CanvasScaler, 1 without one.
    public float scaleFactor => GetComponent<CanvasScaler>()?.scaleFactor ?? 1f;

    public Canvas rootCanvas
    {
        get
        {
            var root = this;
            for (var t = transform.parent; t != null; t = t.parent) root = t.GetComponent<Canvas>() ?? root;
            return root;
        }
    }

    // A root canvas covers the screen, centred on it and scaled by its scale factor.
    public static void ForceUpdateCanvases()
    {
        foreach (var c in Live.OfType<Canvas>().Where(c => c.transform.parent == null))
        {
            var rt = (RectTransform)c.transform;
            float f = c.scaleFactor;
            rt.localPosition = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
            rt.localScale = new Vector3(f, f, 1f);
            rt.sizeDelta = new Vector2(Screen.width / f, Screen.height / f);
        }
    }
}

public class CanvasGroup : Behaviour
{
    public float alpha { get; set; } = 1f;
}

public class Camera : Behaviour { }

public static class Cursor
{
    public static bool visible { get; set; }
}

public static class Screen
{
    /// <summary>
    /// Screen.width and Screen.height can be set here, unlike Unity, where they are read-only.
    /// </summary>
    public static int width { get; set; } = 1920;

    public static int height { get; set; } = 1080;
}

public enum KeyCode { B = 98 }

public static class Input
{
    private static KeyCode[] _down = Array.Empty<KeyCode>();

    public static bool GetKeyDown(KeyCode key) => _down.Contains(key);

    internal static void Press(KeyCode[] keys) => _down = keys;
}

// Cameras are not modelled: every point is taken as on an overlay canvas.
public static class RectTransformUtility
{
    public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => worldPoint;

    public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
    {
        localPoint = rect.InverseTransformPoint(screenPoint);
        return true;
    }

    public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
    {
        worldPoint = new Vector3(screenPoint.x, screenPoint.y, rect.position.z);
        return true;
    }
}

public struct Vector2
{
    public float x, y;

    public Vector2(float x, float y) { this.x = x; this.y = y; }

    public static Vector2 zero => default;

    public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);

    public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);

    public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);

    public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);

    public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);

    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2})", x, y);
}

public struct Vector3
{
    public float x, y, z;

    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

    public static Vector3 zero => default;

    public static Vector3 one => new Vector3(1f, 1f, 1f);

    public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);

    public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);

    public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
}

public struct Rect
{
    public float x, y, width, height;

    public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }

    public float xMin => x;

    public float xMax => x + width;

    public float yMin => y;

    public float yMax => y + height;

    public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);

    public Vector2 size => new Vector2(width, height);
}

public struct Color
{
    public float r, g, b, a;

    public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
}

public struct Bounds
{
    public Vector3 center, size;

    public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }

    public Vector3 min => center - size * 0.5f;

    public Vector3 max => center + size * 0.5f;
}
