// Stand-in for the Unity engine and its Input System: the objects, physics, time, maths, GUI and
// input members that the plugin and the example call. The example's frame loop drives it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class GameObject
    {
        private readonly List<Component> _components = new List<Component>();

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            _components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : class => _components.OfType<T>().FirstOrDefault();
    }

    public class Component
    {
        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component
    {
    }

    public class Collider : Component
    {
        public bool isTrigger;

        public Rigidbody attachedRigidbody => GetComponent<Rigidbody>();
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity;

        /// <summary>
        /// As an impulse on a body of mass 1.
        /// </summary>
        public void AddForce(Vector3 force)
        {
            velocity = new Vector3(velocity.x + force.x, velocity.y + force.y, velocity.z + force.z);
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public override string ToString() => $"({x:0.0}, {y:0.0}, {z:0.0})";
    }

    /// <summary>
    /// Where a label goes; nothing is drawn here, so the place is not kept.
    /// </summary>
    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
        }
    }

    public static class Time
    {
        /// <summary>
        /// Seconds since the start; the host's frame loop advances it.
        /// </summary>
        public static float time { get; set; }
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);

        public static int Clamp(int value, int min, int max) => Math.Clamp(value, min, max);

        public static int Max(int a, int b) => Math.Max(a, b);
    }

    public static class Random
    {
        private static readonly System.Random Source = new System.Random();

        public static float value => (float)Source.NextDouble();

        /// <summary>
        /// The upper bound is excluded.
        /// </summary>
        public static int Range(int minInclusive, int maxExclusive) => Source.Next(minInclusive, maxExclusive);
    }

    public static class GUI
    {
        /// <summary>
        /// What was drawn, kept so the host can show it; the host clears it before each OnGUI.
        /// </summary>
        public static readonly List<string> Drawn = new List<string>();

        public static void Label(Rect position, string text)
        {
            Drawn.Add(text);
        }
    }

    public enum KeyCode
    {
        None,
        Mouse0, Mouse1, Mouse2,
        LeftControl, RightControl, LeftShift, RightShift, LeftAlt, RightAlt,
        Space, Tab, Escape, Return, Backspace,
        E, F, Q, R, C, V, W, A, S, D,
        Alpha1, Alpha2, Alpha3, Alpha4, Alpha5
    }
}

namespace UnityEngine.InputSystem
{
    public class ButtonControl
    {
        public bool isPressed;
    }

    public class Keyboard
    {
        public static Keyboard current;

        public readonly ButtonControl leftCtrlKey = new(), rightCtrlKey = new(), leftShiftKey = new(),
            rightShiftKey = new(), leftAltKey = new(), rightAltKey = new(), spaceKey = new(), tabKey = new(),
            escapeKey = new(), enterKey = new(), backspaceKey = new(), eKey = new(), fKey = new(), qKey = new(),
            rKey = new(), cKey = new(), vKey = new(), wKey = new(), aKey = new(), sKey = new(), dKey = new(),
            digit1Key = new(), digit2Key = new(), digit3Key = new(), digit4Key = new(), digit5Key = new();
    }

    public class Mouse
    {
        public static Mouse current;

        public readonly ButtonControl leftButton = new(), middleButton = new(), rightButton = new();
    }
}
