// Stand-in for the Unity engine: components on a GameObject, and the engine's calls of their
// Awake, OnDestroy and messages by name.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public static void Destroy(Object obj)
        {
            // Destroy acts at once here, removing the component and calling OnDestroy; Unity
            // defers destruction to the frame's end.
            var component = (Component)obj;
            component.gameObject.Components.Remove(component);
            Call(component, "OnDestroy");
        }

        internal static void Call(Component component, string methodName, params object[] args)
        {
            MethodInfo m = component.GetType().GetMethod(methodName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            m?.Invoke(component, m.GetParameters().Length == 0 ? null : args);
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            Components.Add(component);
            Call(component, "Awake");
            return component;
        }

        public void SendMessage(string methodName, object value)
        {
            // A message with no receiver is skipped silently; Unity by default logs an error.
            foreach (Component component in Components.ToArray())
                Call(component, methodName, value);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>() where T : Component
        {
            return gameObject.Components.OfType<T>().FirstOrDefault();
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public static class Mathf
    {
        public static int Clamp(int value, int min, int max)
        {
            return value < min ? min : value > max ? max : value;
        }
    }
}
