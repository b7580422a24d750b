// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI, UnityEngine.Events), which can't run
// here: only the members that the plugin, the AdminHammer stand-in and the start use. Nothing is
// drawn; an object keeps its parent, children and components, so that a host can walk what a tab
// shows. Time and keys move only when the host moves them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        /// <summary>A GameObject leaves its parent at once; a MonoBehaviour gets its OnDestroy.</summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go) go.transform.SetParent(null);
            else if (obj is MonoBehaviour mb) mb.SendMessage("OnDestroy");
        }
    }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private bool _active = true;

        // UI objects are all this plugin makes, so every object gets a RectTransform.
        public GameObject(string name) { this.name = name; AddComponent<RectTransform>(); }

        public Transform transform => (Transform)_components[0];
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) { _active = value; }

        /// <summary>As in Unity, a component is woken (Awake) as it is added.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            _components.Add(c);
            c.SendMessage("Awake");
            return c;
        }

        public T GetComponent<T>() where T : Component => _components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

        /// <summary>Calls the named method, private or not, as Unity calls Awake, Update and OnDestroy.</summary>
        public void SendMessage(string methodName)
        {
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
        }
    }

    public class Transform : Component
    {
        private readonly List<Transform> _children = new List<Transform>();
        public Transform parent { get; private set; }
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];

        public void SetParent(Transform p)
        {
            parent?._children.Remove(this);
            parent = p;
            p?._children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
    }

    public class Behaviour : Component { }
    public class MonoBehaviour : Behaviour { }
    public class ScriptableObject : Object { }
    public class Sprite : Object { }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1, 1);
    }

    public static class Time
    {
        /// <summary>Only the host moves this clock on.</summary>
        public static float unscaledTime { get; set; }
    }

    public enum KeyCode { None = 0, Slash = 47 }

    public static class Input
    {
        /// <summary>The keys that the host presses in this frame; it clears them when the frame ends.</summary>
        public static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => Pressed.Contains(key);
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }
}

namespace UnityEngine.UI
{
    public class Image : Component
    {
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> _listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) { _listeners.Add(call); }
        public void Invoke(T0 arg0) { foreach (var l in _listeners.ToList()) l(arg0); }
    }
}
