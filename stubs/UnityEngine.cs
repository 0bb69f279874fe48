// Stand-in for the Unity engine (UnityEngine, UnityEngine.Networking): only what the plug-in uses,
// plus Engine, the host's part: adding a behaviour sends Awake, a frame sends Update, Destroy sends OnDestroy.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> live = new List<Object>();
        private static int lastId;
        private readonly int id = ++lastId;

        public int GetInstanceID() => id;

        public static T[] FindObjectsOfType<T>() where T : Object => live.OfType<T>().ToArray();

        /// <summary>
        /// This removes the object and sends OnDestroy at once; Unity defers destruction to the end
        /// of the frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (live.Remove(obj))
            {
                Engine.Send(obj, "OnDestroy");
            }
        }
    }

    public class Component : Object
    {
        /// <summary>
        /// Each component here has its own Transform; in Unity, all components of one GameObject
        /// share theirs.
        /// </summary>
        public Transform transform { get; } = new Transform();
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform
    {
        public Vector3 position;
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public float sqrMagnitude => x * x + y * y + z * z;

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
    }

    public static class Engine
    {
        public static T Add<T>(T obj) where T : Object
        {
            Object.live.Add(obj);
            Send(obj, "Awake");
            return obj;
        }

        public static void Frame(float seconds)
        {
            Time.unscaledTime += seconds;
            foreach (MonoBehaviour behaviour in Object.FindObjectsOfType<MonoBehaviour>())
            {
                if (Object.live.Contains(behaviour))
                {
                    Send(behaviour, "Update");
                }
            }
        }

        internal static void Send(Object obj, string message)
        {
            obj.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(obj, null);
        }
    }
}

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        public static bool active;
    }
}
