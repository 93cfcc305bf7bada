// Stand-in for the Unity engine (UnityEngine.dll): only the members the plug-in, the
// stand-in game and the start call. No renderer, no physics: objects, components, the
// frame loop that calls MonoBehaviour messages by name, time and the few value types.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's objects and frame loop. GameObjects and added scripts register with
    /// PlayerLoop, whose Step wakes, starts and updates the scripts through methods found by name,
    /// then destroys what Destroy queued.
    /// </summary>
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public enum TextAnchor
    {
        UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight
    }

    /// <summary>The base of every engine object; == null is also true once it was destroyed.</summary>
    public class Object
    {
        internal bool Destroyed;
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.Destroyed;
            bool bNull = ReferenceEquals(b, null) || b.Destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => o != null;

        public override bool Equals(object other) => other is Object o ? this == o : other == null && Destroyed;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name + " (" + GetType().Name + ")";

        /// <summary>A copy of an asset (a ScriptableObject); its fields are copied as they are.</summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            // Unity's Instantiate also clones GameObjects and components; this one throws for
            // them.
            if (original is GameObject || original is Component)
                throw new NotSupportedException("the stand-in engine clones assets only");
            var copy = (T)original.MemberwiseClone();
            copy.Destroyed = false;
            copy.name = original.name + "(Clone)";
            return copy;
        }

        public static void Destroy(Object obj) => PlayerLoop.DestroyLater(obj);
        public static void DestroyImmediate(Object obj) => PlayerLoop.DestroyNow(obj);
        /// <summary>
        /// Does nothing here, whereas Unity keeps the object alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>
        /// Unlike Unity, this returns inactive objects too, and it finds only GameObjects and
        /// MonoBehaviours, since Transforms, other components and ScriptableObjects never enter
        /// Objects.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            PlayerLoop.Objects.OfType<T>().Where(o => o != null).ToArray();
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Plain new T() here; Unity's CreateInstance also calls the asset's Awake and OnEnable.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class Sprite : Object { }

    public static class Resources
    {
        /// <summary>Every loaded object of the type; the stand-in engine loads none of its own.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            PlayerLoop.Objects.OfType<T>().Where(o => o != null).ToArray();
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public GameObject gameObject => this;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            PlayerLoop.Register(this);
        }

        /// <summary>
        /// Only sets the flag. Unlike Unity, no OnEnable or OnDisable is sent, and a script not yet
        /// awake gets Awake at the next Step, if it is enabled, rather than at once.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new() => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (component is MonoBehaviour behaviour) PlayerLoop.Started(behaviour);
            return component;
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            // Copied once, so renaming the GameObject later leaves its components' names as they
            // were; in Unity a component's name is the GameObject's name.
            component.name = name;
            _components.Add(component);
        }

        internal void Detach(Component component) => _components.Remove(component);
        internal IEnumerable<Component> Components => _components;

        public T GetComponent<T>() => _components.Where(c => c != null).OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (go == null || (!includeInactive && !go.activeSelf)) return;
            found.AddRange(go._components.Where(c => c != null).OfType<T>());
            foreach (var child in go.transform.Children) Collect(child.gameObject, includeInactive, found);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Transform : Component
    {
        private Transform _parent;
        private readonly List<Transform> _children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Transform parent
        {
            get => _parent;
            set => SetParent(value);
        }

        internal IEnumerable<Transform> Children => _children;

        /// <summary>
        /// Keeps localPosition, so the world position moves with the new parent; Unity's SetParent
        /// and parent setter keep the world position by default.
        /// </summary>
        public void SetParent(Transform parent)
        {
            _parent?._children.Remove(this);
            _parent = parent;
            parent?._children.Add(this);
        }

        public Quaternion rotation => _parent == null ? localRotation : _parent.rotation * localRotation;

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.position + _parent.rotation * localPosition;
            set => localPosition = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * (value - _parent.position);
        }

        public Vector3 right => rotation * Vector3.right;
        public Vector3 forward => rotation * Vector3.forward;
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    /// <summary>A script: the frame loop calls its Awake, Start, Update, OnDestroy and OnApplicationQuit by name.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool Awoken, HasStarted;
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Application
    {
        /// <summary>Where the game keeps its saves; set by the host.</summary>
        public static string persistentDataPath { get; set; } = System.IO.Path.Combine(Environment.CurrentDirectory, "save");
        public static string version { get; set; } = "1.0.0";
        /// <summary>
        /// A fixed string; Unity reports the running engine's version.
        /// </summary>
        public static string unityVersion => "2021.3.0f1 (stand-in)";
    }

    public static class GUIUtility
    {
        /// <summary>The system clipboard, kept in memory.</summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    /// <summary>
    /// The engine's frame loop, run by the host: each Step advances time, wakes and starts new
    /// scripts, calls Update on every enabled script, runs the UI scheduler and destroys what was
    /// marked for destruction.
    /// </summary>
    public static class PlayerLoop
    {
        internal static readonly List<Object> Objects = new List<Object>();
        private static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly List<Object> ToDestroy = new List<Object>();

        /// <summary>Runs after the scripts' Update each frame (the UI scheduler).</summary>
        public static event Action AfterUpdate;

        internal static void Register(Object obj) => Objects.Add(obj);

        internal static void Started(MonoBehaviour behaviour)
        {
            Objects.Add(behaviour);
            Behaviours.Add(behaviour);
            if (behaviour.gameObject.activeInHierarchy) Awake(behaviour);
        }

        private static void Awake(MonoBehaviour behaviour)
        {
            if (behaviour.Awoken) return;
            behaviour.Awoken = true;
            Send(behaviour, "Awake");
        }

        public static void Step(float deltaTime)
        {
            Time.frameCount++;
            Time.unscaledTime += deltaTime;
            foreach (var behaviour in Behaviours.ToList())
            {
                if (behaviour == null || !behaviour.enabled || !behaviour.gameObject.activeInHierarchy) continue;
                Awake(behaviour);
                if (!behaviour.HasStarted)
                {
                    behaviour.HasStarted = true;
                    Send(behaviour, "Start");
                }
                if (behaviour != null) Send(behaviour, "Update");
            }
            AfterUpdate?.Invoke();
            foreach (var obj in ToDestroy.ToList()) DestroyNow(obj);
            ToDestroy.Clear();
        }

        /// <summary>The application quits: every live script hears OnApplicationQuit.</summary>
        public static void Quit()
        {
            foreach (var behaviour in Behaviours.ToList())
                if (behaviour != null) Send(behaviour, "OnApplicationQuit");
        }

        internal static void DestroyLater(Object obj)
        {
            if (!ReferenceEquals(obj, null) && !ToDestroy.Contains(obj)) ToDestroy.Add(obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (ReferenceEquals(obj, null) || obj.Destroyed) return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.Children.ToList()) DestroyNow(child.gameObject);
                foreach (var component in go.Components.ToList()) DestroyNow(component);
                go.transform.SetParent(null);
            }
            else if (obj is Component component && !(component is Transform))
            {
                if (component is MonoBehaviour behaviour)
                {
                    if (behaviour.Awoken) Send(behaviour, "OnDestroy");
                    Behaviours.Remove(behaviour);
                }
                component.gameObject?.Detach(component);
            }
            obj.Destroyed = true;
            Objects.Remove(obj);
        }

        private static void Send(MonoBehaviour behaviour, string message)
        {
            for (var type = behaviour.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (method == null) continue;
                try { method.Invoke(behaviour, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                return;
            }
        }
    }

    public static class Debug
    {
        /// <summary>
        /// All four write to standard error with no level mark, unlike Unity's console, which keeps
        /// logs, warnings and errors apart.
        /// </summary>
        public static void Log(object message) => Console.Error.WriteLine(message);
        public static void LogWarning(object message) => Console.Error.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine(message);
        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
    }
}
