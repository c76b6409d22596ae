/*
 * Stand-in for Unity's object model (not Unity itself): objects that can be destroyed and then
 * compare equal to null, game objects holding components, Behaviour.enabled with its OnEnable and
 * OnDisable messages, and RunFrame, which the host calls to play one frame of the game loop.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61,
    }

    public class Object
    {
        private bool _destroyed;

        public string name { get; set; }
        public HideFlags hideFlags { get; set; }

        public static void DontDestroyOnLoad(Object target)
        {
            var gameObject = target as GameObject ?? (target as Component)?.gameObject;
            if (gameObject != null)
            {
                gameObject.KeptOnLoad = true;
            }
        }

        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject)
            {
                GameObject.All.Remove(gameObject);
                foreach (var component in gameObject.Components)
                {
                    if (component is Behaviour behaviour && behaviour.enabled)
                    {
                        component.SendMessage("OnDisable");
                    }

                    component._destroyed = true;
                }
            }

            if (obj != null)
            {
                obj._destroyed = true;
            }
        }

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            var aNull = ReferenceEquals(a, null) || a._destroyed;
            var bNull = ReferenceEquals(b, null) || b._destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => base.GetHashCode();
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        internal string SceneName;
        internal bool KeptOnLoad;

        public GameObject(string name)
        {
            this.name = name;
            SceneName = SceneManagement.SceneManager.GetActiveScene().name;
            All.Add(this);
        }

        // Creates the component and, as Unity does on an active object, runs its Awake and OnEnable.
        public T AddComponent<T>() where T : Component
        {
            var component = Activator.CreateInstance<T>();
            component.gameObject = this;
            component.name = name;
            Components.Add(component);
            component.SendMessage("Awake");
            if (component is Behaviour behaviour && behaviour.enabled)
            {
                component.SendMessage("OnEnable");
            }

            return component;
        }

        /// <summary>
        /// The host's part of the game loop: one frame of the given length, running Update,
        /// LateUpdate and OnGUI (a Layout and a Repaint event) on every enabled behaviour.
        /// </summary>
        public static void RunFrame(float seconds)
        {
            Time.unscaledDeltaTime = seconds;
            Time.unscaledTime += seconds;
            Send("Update", _ => true);
            Send("LateUpdate", _ => true);
            Event.current = new Event { type = EventType.Layout };
            Send("OnGUI", behaviour => !(behaviour is MonoBehaviour mono) || mono.useGUILayout);
            GUI.DrawnLabels.Clear();
            Event.current = new Event { type = EventType.Repaint };
            Send("OnGUI", _ => true);
        }

        private static void Send(string message, Predicate<Behaviour> filter)
        {
            foreach (var behaviour in EnabledBehaviours())
            {
                if (filter(behaviour))
                {
                    behaviour.SendMessage(message);
                }
            }
        }

        // The enabled, live behaviours of every game object, in creation order; a snapshot, so a
        // message may create or destroy objects.
        internal static IEnumerable<Behaviour> EnabledBehaviours()
        {
            foreach (var gameObject in All.ToArray())
            {
                foreach (var component in gameObject.Components.ToArray())
                {
                    if (component is Behaviour behaviour && behaviour.enabled && component != null)
                    {
                        yield return behaviour;
                    }
                }
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        // Runs one of Unity's message methods, which are usually private; an exception is logged
        // and the game goes on, as Unity does.
        internal void SendMessage(string message)
        {
            var method = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, Type.EmptyTypes, null);
            try
            {
                method?.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Console.WriteLine($"[Error:Unity Log] {e.InnerException}");
            }
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value)
                {
                    return;
                }

                _enabled = value;
                if (gameObject != null)
                {
                    SendMessage(value ? "OnEnable" : "OnDisable");
                }
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public bool useGUILayout { get; set; } = true;
    }
}
