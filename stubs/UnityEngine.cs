// Stand-in for the Unity engine; Engine.Step is its frame loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Component> s_live = new List<Component>();

        public static T[] FindObjectsOfType<T>() where T : Object => s_live.OfType<T>().ToArray();

        // A GameObject takes its components with it.
        public static void Destroy(Object obj)
        {
            // Only a GameObject can be destroyed here, and it goes at once, with OnDestroy run
            // immediately. Unity also accepts a component and defers destruction to the end of the
            // frame.
            foreach (Component c in ((GameObject)obj).m_components)
                if (s_live.Remove(c)) Call(c, "OnDestroy");
        }

        // The engine calls its messages (Awake, Update, OnDestroy) by name, private or not.
        internal static void Call(Component c, string message) =>
            c.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(c, null);
    }

    public class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        public Transform transform { get; } = new Transform();

        public T AddComponent<T>() where T : Component, new()
        {
            // Only Awake is called. Unity also calls OnEnable, and calls Start before the
            // component's first Update.
            T c = new T { gameObject = this };
            m_components.Add(c);
            s_live.Add(c);
            Call(c, "Awake");
            return c;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.m_components.OfType<T>().FirstOrDefault();
    }

    public class MonoBehaviour : Component
    {
        public void StartCoroutine(IEnumerator routine) => Engine.Resume(this, routine);
    }

    public class Transform { public Vector3 position; }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static float Distance(Vector3 a, Vector3 b) =>
            MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));

        public override string ToString() => $"({x}, {y}, {z})";
    }

    public static class Mathf
    {
        public static int Min(int a, int b) => Math.Min(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
    }

    public static class Time { public static float time { get; internal set; } }

    public class WaitForSeconds
    {
        internal readonly float m_seconds;
        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }

    public static class Engine
    {
        private static readonly List<(MonoBehaviour owner, IEnumerator routine, float resumeAt)> s_waiting = new();

        // Runs the routine to its next yield and keeps it until its wait is over.
        internal static void Resume(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine.MoveNext())
                s_waiting.Add((owner, routine, Time.time + (routine.Current is WaitForSeconds w ? w.m_seconds : 0f)));
        }

        // One frame: Update on every live component, then the coroutines whose wait is over; a
        // destroyed component's coroutines stop.
        public static void Step(float seconds)
        {
            Time.time += seconds;
            foreach (Component c in Object.s_live.ToList()) Object.Call(c, "Update");
            foreach (var waiting in s_waiting.Where(w => w.resumeAt <= Time.time).ToList())
            {
                s_waiting.Remove(waiting);
                if (Object.s_live.Contains(waiting.owner)) Resume(waiting.owner, waiting.routine);
            }
        }
    }
}
