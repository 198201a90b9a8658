// A plain stand-in of the Unity engine, for running the scripts of src/ here: the objects, the
// components and the frame loop, with no renderer. Only what src/ and the start call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.UI;

namespace UnityEngine
{
    public class Object
    {
        internal bool _destroyed;

        public static void Destroy (Object obj)
        {
            // Destruction takes effect at once here, where Unity defers it to the end of the
            // frame. Also, == null is plain reference equality here, so a destroyed object does
            // not compare equal to null as it does in Unity.
            if (obj == null || obj._destroyed) return;

            obj._destroyed = true;
            obj.OnDestroyed ();
        }

        internal virtual void OnDestroyed ()
        {
        }
    }

    public class GameObject : Object
    {
        public string name;
        public Transform transform;
        public bool activeSelf = true;

        internal List<Component> _components = new List<Component> ();

        public GameObject (string name)
        {
            this.name = name;
            Engine._objects.Add (this);
            transform = AddComponent<RectTransform> ();
        }

        public static GameObject Find (string name)
        {
            // Inactive objects are found too, while Unity's Find returns only active ones; with
            // equal names, the first one added wins.
            return Engine._objects.Find (o => o.name == name);
        }

        public void SetActive (bool value)
        {
            // Only the flag changes: the frame loop still runs Start, Update and coroutines for
            // this object's behaviours, while Unity stops all of them on an inactive object.
            activeSelf = value;
        }

        public T AddComponent<T> () where T : Component, new ()
        {
            T component = new T ();
            component.gameObject = this;
            _components.Add (component);
            Engine.Added (component);
            return component;
        }

        public T GetComponent<T> () where T : Component
        {
            return _components.OfType<T> ().FirstOrDefault ();
        }

        internal override void OnDestroyed ()
        {
            foreach (Component component in _components.ToArray ())
            {
                Destroy (component);
            }
            Engine._objects.Remove (this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;

        public string name => gameObject.name;
        public Transform transform => gameObject.transform;

        public T GetComponent<T> () where T : Component
        {
            return gameObject.GetComponent<T> ();
        }

        internal override void OnDestroyed ()
        {
            gameObject._components.Remove (this);
        }
    }

    public class Transform : Component
    {
        public Vector3 localScale = Vector3.one;

        Transform _parent;
        List<Transform> _children = new List<Transform> ();

        public Transform parent
        {
            get { return _parent; }
            set
            {
                _parent?._children.Remove (this);
                _parent = value;
                _parent?._children.Add (this);
            }
        }

        /// <summary>
        /// Only a direct child's exact name matches; Unity's Transform.Find also takes a path with
        /// slashes.
        /// </summary>
        public Transform Find (string name)
        {
            return _children.Find (c => c.name == name);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta;
        public Vector2 offsetMin;
        public Vector2 offsetMax;

        public Rect rect => new Rect (0, 0, sizeDelta.x, sizeDelta.y);
    }

    public class MonoBehaviour : Component
    {
        internal bool _started;
        internal string _printed = string.Empty;

        /// <summary>
        /// Runs the coroutine at once up to its first yield; the frames carry it on from there.
        /// </summary>
        public void StartCoroutine (IEnumerator routine)
        {
            Engine.Step (this, routine);
        }
    }

    /// <summary>
    /// Stand-in only: the frame loop that Unity runs itself. The start calls Frame about 60 times a
    /// second.
    /// </summary>
    public static class Engine
    {
        internal static List<GameObject> _objects = new List<GameObject> ();

        static List<MonoBehaviour> _behaviours = new List<MonoBehaviour> ();
        static List<(MonoBehaviour Owner, IEnumerator Body, int Frame)> _routines = new List<(MonoBehaviour, IEnumerator, int)> ();
        static List<MonoBehaviour> _awaiting;

        public static void Frame ()
        {
            Time.Tick ();
            SceneManagement.SceneManager.LoadPending ();

            foreach (MonoBehaviour behaviour in _behaviours.ToArray ())
            {
                if (!behaviour._destroyed && !behaviour._started)
                {
                    behaviour._started = true;
                    Call (behaviour, "Start");
                }
            }

            foreach (MonoBehaviour behaviour in _behaviours.ToArray ())
            {
                if (!behaviour._destroyed && behaviour._started) Call (behaviour, "Update");
            }

            foreach ((MonoBehaviour Owner, IEnumerator Body, int Frame) routine in _routines.ToArray ())
            {
                // A yield of null waits for the next frame, any other instruction until it is done.
                bool ready = (routine.Body.Current as YieldInstruction)?.Done ?? routine.Frame < Time.frameCount;

                if (routine.Owner._destroyed || ready) _routines.Remove (routine);
                if (!routine.Owner._destroyed && ready) Step (routine.Owner, routine.Body);
            }

            _behaviours.RemoveAll (b => b._destroyed);
            Print ();
        }

        /// <summary>
        /// Builds a scene: its components get Awake only once all of it is in place.
        /// </summary>
        internal static void Build (Action build)
        {
            foreach (GameObject obj in _objects.ToArray ())
            {
                Object.Destroy (obj);
            }

            _awaiting = new List<MonoBehaviour> ();
            build ();
            List<MonoBehaviour> built = _awaiting;
            _awaiting = null;

            foreach (MonoBehaviour behaviour in built)
            {
                Call (behaviour, "Awake");
            }
        }

        internal static void Added (Component component)
        {
            if (component is MonoBehaviour behaviour)
            {
                _behaviours.Add (behaviour);

                if (_awaiting != null) _awaiting.Add (behaviour);
                else Call (behaviour, "Awake");
            }
        }

        internal static void Step (MonoBehaviour owner, IEnumerator body)
        {
            try
            {
                if (body.MoveNext ()) _routines.Add ((owner, body, Time.frameCount));
            }
            catch (Exception e)
            {
                Debug.LogError (e);
            }
        }

        static void Call (MonoBehaviour behaviour, string message)
        {
            MethodInfo method = behaviour.GetType ().GetMethod (message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);

            try
            {
                method?.Invoke (behaviour, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError (e.InnerException);
            }
        }

        /// <summary>
        /// There is no renderer: each Text and InputField whose text has changed is printed.
        /// </summary>
        static void Print ()
        {
            foreach (MonoBehaviour behaviour in _behaviours)
            {
                string text = (behaviour as Text)?.text ?? (behaviour as InputField)?.text;

                if (text != null && text != behaviour._printed)
                {
                    Console.WriteLine (behaviour.name + ": " + text);
                    behaviour._printed = text;
                }
            }
        }
    }
}
