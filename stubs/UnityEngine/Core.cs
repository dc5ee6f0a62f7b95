// Stand-in for the game engine's object model, clock, input and scenes: a plain host that lets the plugin run.
// The engine itself is not rebuilt; Host at the end is the stand-in's own player loop for the example and the tests.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        private static int _nextId;
        internal static readonly List<Object> Live = new();
        private readonly int _id = ++_nextId;
        private bool _destroyed;
        internal bool KeepOnLoad;

        public Object() : this(IntPtr.Zero) { }

        public Object(IntPtr ptr) : base(ptr) { Live.Add(this); }

        public virtual string name { get; set; } = "";

        public int GetInstanceID() => _id;

        /// <summary>Destroys the object at once; a GameObject takes its components with it.</summary>
        public static void Destroy(Object obj)
        {
            obj._destroyed = true;
            Live.Remove(obj);
            if (obj is GameObject go) foreach (var c in go.Components) Destroy(c);
        }

        public static void DontDestroyOnLoad(Object target) => target.KeepOnLoad = true;

        // As in the engine, a destroyed object compares equal to null.
        public static bool operator ==(Object? a, Object? b) =>
            a is null || a._destroyed ? b is null || b._destroyed : ReferenceEquals(a, b);

        public static bool operator !=(Object? a, Object? b) => !(a == b);

        public override bool Equals(object? other) => other is Object o && this == o;

        public override int GetHashCode() => _id;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public int layer { get; set; }
        public Transform transform { get; }

        public T AddComponent<T>() where T : Component
        {
            if (typeof(MonoBehaviour).IsAssignableFrom(typeof(T)) && !ClassInjector.Registered.Contains(typeof(T)))
                throw new InvalidOperationException(typeof(T) + " is not registered with Il2Cpp.");
            var ctor = typeof(T).GetConstructor(new[] { typeof(IntPtr) });
            T c = ctor != null ? (T)ctor.Invoke(new object[] { IntPtr.Zero }) : Activator.CreateInstance<T>();
            c.gameObject = this;
            Components.Add(c);
            return c;
        }

        public T? GetComponent<T>() where T : Component => Components.OfType<T>().FirstOrDefault();

        /// <summary>A primitive object; only its sphere mesh is made, which outlives the object.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            return go;
        }
    }

    public enum PrimitiveType { Sphere }

    public class Component : Object
    {
        public Component() { }

        public Component(IntPtr ptr) : base(ptr) { }

        public GameObject gameObject { get; internal set; } = null!;
        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T? GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

        // Objects here have no parents, so the search ends at the object itself.
        public T? GetComponentInParent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public sealed class Transform : Component
    {
        public Vector3 position { get; set; }
    }

    public class MonoBehaviour : Component
    {
        public MonoBehaviour(IntPtr ptr) : base(ptr) { }
    }

    public sealed class Camera : Component
    {
        public static Camera? main => Object.Live.OfType<Camera>().FirstOrDefault();
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public enum KeyCode { None, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Down = new();

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
    }

    public static class Application
    {
        public static string unityVersion => "2022.3 (stand-in)";
        public static string version => "stand-in";
    }

    public static class Resources
    {
        public static Il2CppArrayBase<T> FindObjectsOfTypeAll<T>() where T : Object =>
            new(Object.Live.OfType<T>().ToArray());
    }

    /// <summary>
    /// Stand-in only, for the host part and the tests: the engine's player loop and a clean slate.
    /// </summary>
    public static class Host
    {
        /// <summary>One frame: advances the clock, marks the keys down in it and calls Update() on each live MonoBehaviour.</summary>
        public static void Step(float dt, params KeyCode[] keysDown)
        {
            Input.Down.Clear();
            Input.Down.UnionWith(keysDown);
            Time.deltaTime = dt;
            Time.time += dt;
            Graphics.InstancedLastFrame = Graphics.DrawMeshLastFrame = 0;
            foreach (var mb in Object.Live.OfType<MonoBehaviour>().ToArray())
                if (mb != null)
                    mb.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(mb, null);
        }

        /// <summary>Destroys every object and sets the clock, the scene and the shader globals back to the start.</summary>
        public static void Reset()
        {
            foreach (var o in Object.Live.ToArray()) Object.Destroy(o);
            Time.time = Time.deltaTime = 0f;
            Shader.Globals.Clear();
            SceneManagement.SceneManager.LoadScene("");
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
        public int handle { get; internal set; }
    }

    public static class SceneManager
    {
        private static Scene _active = new() { name = "" };

        public static Scene GetActiveScene() => _active;

        /// <summary>Replaces the active scene: a new name and handle; objects not kept on load are destroyed.</summary>
        public static void LoadScene(string sceneName)
        {
            foreach (var go in Object.Live.OfType<GameObject>().Where(g => !g.KeepOnLoad).ToArray()) Object.Destroy(go);
            _active = new Scene { name = sceneName, handle = _active.handle + 1 };
        }
    }
}
