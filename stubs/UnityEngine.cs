// Stand-in for the Unity engine: the objects, components and clock the plug-in and the other
// stand-ins use. A destroyed object compares equal to null, as in the engine.
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name = "";
        internal bool destroyed;
        internal bool keepOnLoad;

        public static void Destroy(Object obj)
        {
            // The object counts as destroyed at once; Unity only destroys it after the current
            // Update loop.
            obj.destroyed = true;
            if (obj is GameObject gameObject)
            {
                gameObject.components.ForEach(component => component.destroyed = true);
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            target.keepOnLoad = true;
        }

        public static bool operator ==(Object? x, Object? y)
        {
            bool xNull = x is null || x.destroyed;
            bool yNull = y is null || y.destroyed;
            if (x is null || y is null)
            {
                return xNull && yNull;
            }

            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object? x, Object? y) => !(x == y);

        public override bool Equals(object? other) => other is Object obj && this == obj;

        public override int GetHashCode() => base.GetHashCode();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new();
        internal readonly List<Component> components = new();

        public GameObject(string name)
        {
            this.name = name;
            All.Add(this);
        }

        // Creates the component and runs its Awake, as the engine does.
        public T AddComponent<T>() where T : Component
        {
            T component = (T) System.Activator.CreateInstance(typeof(T), true);
            component.name = name;
            component.gameObject = this;
            components.Add(component);
            // Only Awake runs here; Unity also calls OnEnable at once and Start before the next
            // Update.
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(component, null);
            return component;
        }

        public T? GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject = null!;

        public T? GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class ScriptableObject : Object
    {
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        public static float realtimeSinceStartup => (float) Clock.Elapsed.TotalSeconds;
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        // A level load destroys every object of the level before it.
        public static void LoadScene(string sceneName)
        {
            // The scene name is ignored and old objects go at once; Unity loads the scene in the
            // next frame.
            foreach (GameObject gameObject in GameObject.All.Where(o => !o.keepOnLoad).ToList())
            {
                Object.Destroy(gameObject);
                GameObject.All.Remove(gameObject);
            }
        }
    }
}
