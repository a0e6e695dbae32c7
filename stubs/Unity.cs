// Stand-in for Unity (UnityEngine): GameObjects with components and a transform tree, a frame step that
// runs Update, coroutines and OnGUI, screen-pixel RectTransforms, a plain camera and GUI. Not the engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum KeyCode { None, Tab = 9, Return = 13, Escape = 27, E = 101, I = 105, RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4 }
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        internal static readonly List<GameObject> All = new();
        internal bool destroyed;
        private string objectName = "";
        public virtual string name { get => objectName; set => objectName = value; }
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;

        /// <summary>
        /// Destroys at once; Unity waits until the end of the frame, so the object still tests true
        /// until then.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (!o) return;
            if (o is Component c) { c.gameObject.components.Remove(c); c.Destroyed(); return; }
            var go = (GameObject)o;
            foreach (Transform child in go.transform.children.ToArray()) Destroy(child.gameObject);
            go.transform.SetParent(null);
            foreach (var component in go.components.ToArray()) component.Destroyed();
            go.destroyed = true;
            All.Remove(go);
        }

        /// <summary>
        /// The sort mode is ignored: objects come in creation order, where Unity sorts by instance
        /// ID when asked.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object =>
            All.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        private bool active = true;
        public int layer;

        public GameObject(string name = "GameObject", params Type[] types)
        {
            this.name = name;
            All.Add(this);
            AddComponent(types.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (var type in types.Where(t => t != typeof(RectTransform))) AddComponent(type);
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (!transform.parent || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// No Awake, OnEnable or OnDisable runs here; in Unity, activating an object for the first
        /// time runs Awake on components added while it was inactive.
        /// </summary>
        public void SetActive(bool value) => active = value;
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            // Only Awake runs; this stub never calls OnEnable or Start, which Unity calls before
            // the component's first Update.
            if (component is MonoBehaviour && activeInHierarchy) Engine.Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInParent<T>() => transform.parent && GetComponent<T>() == null ? transform.parent.gameObject.GetComponentInParent<T>() : GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            !includeInactive && !activeInHierarchy ? new T[0] : components.OfType<T>()
                .Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal void Destroyed()
        {
            if (destroyed) return;
            if (this is MonoBehaviour) Engine.Call(this, "OnDestroy");
            destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            if (coroutine.Step()) Engine.Coroutines.Add(coroutine);
            return coroutine;
        }

        public void StopAllCoroutines() => Engine.Coroutines.RemoveAll(c => c.Owner == this);
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour Owner;
        private readonly Stack<IEnumerator> stack = new();
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { Owner = owner; stack.Push(routine); }

        // Runs to the next yield; false once finished. A yielded IEnumerator runs nested, anything else waits a frame.
        internal bool Step()
        {
            while (stack.Count > 0)
            {
                if (!stack.Peek().MoveNext()) { stack.Pop(); continue; }
                if (stack.Peek().Current is IEnumerator nested) { stack.Push(nested); continue; }
                return true;
            }
            return false;
        }
    }

    // The stand-in's frame loop: what Unity's player loop does each frame, in that order. A coroutine started
    // during a frame goes on in the next one.
    public static class Engine
    {
        internal static readonly List<Coroutine> Coroutines = new();

        public static void Step(float deltaTime)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            Time.realtimeSinceStartup += deltaTime;
            var waiting = Coroutines.ToArray();
            foreach (var behaviour in Live()) Call(behaviour, "Update");
            // A coroutine stops here only when its owner is destroyed; in Unity, deactivating the
            // owner's GameObject also stops it.
            foreach (var coroutine in waiting)
                if (!coroutine.Owner || !coroutine.Step()) Coroutines.Remove(coroutine);
            GUI.Drawn.Clear();
            // Once a frame; Unity may call OnGUI several times a frame.
            foreach (var behaviour in Live()) Call(behaviour, "OnGUI");
        }

        private static MonoBehaviour[] Live() => Object.All.Where(g => g.activeInHierarchy)
            .SelectMany(g => g.components).OfType<MonoBehaviour>().Where(b => b.enabled).ToArray();

        internal static void Call(Component target, string method)
        {
            if (!target.destroyed)
                target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(target, null);
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new();
        public Transform parent { get; private set; }
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Transform Find(string name) => children.FirstOrDefault(c => c.name == name);

        /// <summary>
        /// worldPositionStays is ignored, and position is a plain field, so children do not move
        /// with their parent as they do in Unity.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        public void SetAsLastSibling()
        {
            if (!parent) return;
            parent.children.Remove(this);
            parent.children.Add(this);
        }
    }

    // Placed in screen pixels: a RectTransform without a RectTransform parent fills the screen.
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new(0.5f, 0.5f), anchorMax = new(0.5f, 0.5f), pivot = new(0.5f, 0.5f);
        public Vector2 anchoredPosition, sizeDelta = new(100f, 100f);

        internal Rect ScreenRect()
        {
            var area = parent is RectTransform p ? p.ScreenRect() : new Rect(0f, 0f, Screen.width, Screen.height);
            var size = new Vector2((anchorMax.x - anchorMin.x) * area.width + sizeDelta.x, (anchorMax.y - anchorMin.y) * area.height + sizeDelta.y);
            var x = area.x + (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x) * area.width + anchoredPosition.x - pivot.x * size.x;
            var y = area.y + (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y) * area.height + anchoredPosition.y - pivot.y * size.y;
            return new Rect(x, y, size.x, size.y);
        }

        public void GetWorldCorners(Vector3[] corners)
        {
            var r = ScreenRect();
            corners[0] = new Vector3(r.x, r.y, 0f);
            corners[1] = new Vector3(r.x, r.y + r.height, 0f);
            corners[2] = new Vector3(r.x + r.width, r.y + r.height, 0f);
            corners[3] = new Vector3(r.x + r.width, r.y, 0f);
        }
    }

    public static class Time
    {
        public static int frameCount;
        public static float time, unscaledTime, realtimeSinceStartup, deltaTime;
    }

    public static class Screen
    {
        public static int width = 1920, height = 1080;
    }

    public static class Application
    {
        public static bool isBatchMode => Environment.GetCommandLineArgs().Contains("-batchmode");
    }

    public static class Mathf
    {
        /// <summary>
        /// Near zero this calls values within 1e-6 equal; Unity's tolerance shrinks with them.
        /// </summary>
        public static bool Approximately(float a, float b) => Math.Abs(a - b) < 1e-6f * Math.Max(1f, Math.Max(Math.Abs(a), Math.Abs(b)));
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => default;
        public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public float sqrMagnitude => x * x + y * y + z * z;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static float Distance(Vector3 a, Vector3 b) => (float)Math.Sqrt((a - b).sqrMagnitude);
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public static Vector4 zero => default;
        /// <summary>
        /// Exact comparison; Unity's Vector4 == is approximate and treats very close vectors as
        /// equal.
        /// </summary>
        public static bool operator ==(Vector4 a, Vector4 b) => a.Equals(b);
        public static bool operator !=(Vector4 a, Vector4 b) => !a.Equals(b);
        public override bool Equals(object o) => o is Vector4 v && v.x == x && v.y == y && v.z == z && v.w == w;
        public override int GetHashCode() => (x, y, z, w).GetHashCode();
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity => new() { w = 1f };
        public static float Angle(Quaternion a, Quaternion b) =>
            (float)(Math.Acos(Math.Min(1.0, Math.Abs(a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w))) * 2.0 * 180.0 / Math.PI);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1f, 1f, 1f);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public bool Contains(Vector2 p) => p.x >= x && p.x < x + width && p.y >= y && p.y < y + height;
    }

    // Sprites are blank placeholders that keep their names.
    public class Sprite : Object
    {
        public Vector4 border;
    }

    public class Material : Object { }

    // A plain pinhole camera looking along +z from its position; z of the result is the depth.
    public sealed class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        /// <summary>
        /// Any camera on an active object counts; Unity takes an enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main => FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault();

        /// <summary>
        /// Rotation is ignored. Unity projects along the camera's facing and still maps points
        /// behind it, which here come back as (0, 0, depth).
        /// </summary>
        public Vector3 WorldToScreenPoint(Vector3 point)
        {
            var d = point - transform.position;
            var focal = Screen.height / 2f / (float)Math.Tan(fieldOfView * Math.PI / 360.0);
            return d.z <= 0f ? new Vector3(0f, 0f, d.z) : new Vector3(Screen.width / 2f + d.x / d.z * focal, Screen.height / 2f + d.y / d.z * focal, d.z);
        }
    }

    // Keeps what was drawn during this frame's OnGUI.
    public static class GUI
    {
        public static readonly List<(string Kind, Rect Rect, string Text)> Drawn = new();
        public static void Box(Rect position, string text) => Drawn.Add(("Box", position, text));
        public static void Label(Rect position, string text) => Drawn.Add(("Label", position, text));
    }
}
