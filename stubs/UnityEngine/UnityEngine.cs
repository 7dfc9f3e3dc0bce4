// Stand-in for the Unity game engine, which cannot run here: objects, components, SendMessage,
// coroutines and Debug as the library calls them, plus the host's part (EngineHost) that runs
// the frames and the quit which the engine would run itself.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        NotEditable = 4
    }

    public enum SendMessageOptions
    {
        RequireReceiver,
        DontRequireReceiver
    }

    public class Object
    {
        internal static readonly List<MonoBehaviour> _live = new List<MonoBehaviour>();

        public static Object FindObjectOfType(Type type)
        {
            return _live.FirstOrDefault(type.IsInstanceOfType);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            // There are no scenes to load, so every object already lives until the process ends.
        }
    }

    public class GameObject : Object
    {
        readonly List<MonoBehaviour> _components = new List<MonoBehaviour>();

        public HideFlags hideFlags { get; set; }

        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            var component = new T();
            component.gameObject = this;
            _components.Add(component);
            _live.Add(component);
            EngineHost._Call(component, "Awake");
            return component;
        }

        public void SendMessage(string methodName, SendMessageOptions options)
        {
            _SendMessage(methodName, new object[0], options);
        }

        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            _SendMessage(methodName, new[] { value }, options);
        }

        void _SendMessage(string methodName, object[] args, SendMessageOptions options)
        {
            bool received = false;
            foreach (var component in _components.ToArray())
                received |= EngineHost._Call(component, methodName, args);

            if (!received && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }
    }

    public class MonoBehaviour : Object
    {
        public GameObject gameObject { get; internal set; }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return EngineHost._StartCoroutine(routine);
        }
    }

    public sealed class Coroutine
    {
        internal IEnumerator _routine;
        internal bool _isDone;

        internal Coroutine(bool isDone = false)
        {
            _isDone = isDone;
        }
    }

    public static class Application
    {
        public static bool runInBackground { get; set; }
    }

    public static class Debug
    {
        public static void Log(object message, Object context = null)
        {
            Console.WriteLine(message);
        }

        public static void LogWarning(object message, Object context = null)
        {
            Console.WriteLine("Warning: " + message);
        }

        public static void LogError(object message, Object context = null)
        {
            Console.WriteLine("Error: " + message);
        }
    }

    /// <summary>
    /// The host's part of the engine: a game runs Frame() in its main loop and Quit() on exit.
    /// </summary>
    public static class EngineHost
    {
        static List<Coroutine> _waiting = new List<Coroutine>();

        /// <summary>
        /// Runs one frame: Update() on every live MonoBehaviour, then each waiting coroutine.
        /// </summary>
        public static void Frame()
        {
            foreach (var component in Object._live.ToArray())
                _Call(component, "Update");

            var waiting = _waiting;
            _waiting = new List<Coroutine>();
            foreach (var coroutine in waiting)
            {
                var yielded = coroutine._routine.Current as Coroutine;
                if (yielded != null && !yielded._isDone)
                    _waiting.Add(coroutine);
                else
                    _Step(coroutine);
            }
        }

        /// <summary>
        /// Quits: OnApplicationQuit() on every live MonoBehaviour.
        /// </summary>
        public static void Quit()
        {
            foreach (var component in Object._live.ToArray())
                _Call(component, "OnApplicationQuit");
        }

        internal static Coroutine _StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine();
            coroutine._routine = routine;
            _Step(coroutine);
            return coroutine;
        }

        // Resumes a coroutine until its next yield, which it then waits on, or its end.
        static void _Step(Coroutine coroutine)
        {
            try
            {
                if (coroutine._routine.MoveNext())
                {
                    _waiting.Add(coroutine);
                    return;
                }
            }
            catch (Exception exception)
            {
                Debug.LogError(exception);
            }

            coroutine._isDone = true;
        }

        // Calls the method of that name on the component, if its type has one; true if it did.
        internal static bool _Call(MonoBehaviour component, string methodName, params object[] args)
        {
            for (var type = component.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                foreach (var method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var parameters = method.GetParameters();
                    if (method.Name != methodName || parameters.Length > args.Length)
                        continue;

                    try
                    {
                        method.Invoke(component, args.Take(parameters.Length).ToArray());
                    }
                    catch (TargetInvocationException exception)
                    {
                        Debug.LogError(exception.InnerException);
                    }
                    return true;
                }
            }
            return false;
        }
    }
}
