// A plain stand-in of the Unity engine, for running the scripts of src/ here: the UI, its events
// and the scenes. Only what src/ and the start call.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Text : MonoBehaviour
    {
        public string text = string.Empty;
    }

    public class InputField : MonoBehaviour
    {
        public string text = string.Empty;
    }

    public class Dropdown : MonoBehaviour
    {
        public int value;
    }

    public class Image : MonoBehaviour
    {
        public Color color = Color.white;
        public Sprite sprite;

        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Button : MonoBehaviour
    {
        public bool interactable = true;
        public UnityEvent onClick = new UnityEvent ();

        /// <summary>
        /// Stand-in only: a user's click, which does nothing while the button is not interactable.
        /// </summary>
        public void Click ()
        {
            if (!interactable) return;

            try
            {
                onClick.Invoke ();
            }
            catch (Exception e)
            {
                Debug.LogError (e);
            }
        }
    }
}

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        Action _listeners;

        public void AddListener (Action call) => _listeners += call;

        public void Invoke () => _listeners?.Invoke ();
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name;
    }

    public static class SceneManager
    {
        static Dictionary<string, Action> _builders = new Dictionary<string, Action> ();
        static Scene _active;
        static string _pending;

        /// <summary>
        /// Stand-in only: in Unity a scene is a file; here it is the code that builds it.
        /// </summary>
        public static void Register (string name, Action build) => _builders[name] = build;

        /// <summary>
        /// Takes effect at the next frame, as in Unity.
        /// </summary>
        public static void LoadScene (string name) => _pending = name;

        public static Scene GetActiveScene () => _active;

        internal static void LoadPending ()
        {
            if (_pending == null) return;

            _active.name = _pending;
            _pending = null;
            Engine.Build (_builders[_active.name]);
        }
    }
}

namespace UnityEngine.Networking
{
    /// <summary>
    /// The scripts only name this namespace.
    /// </summary>
    class UnityWebRequest
    {
    }
}
