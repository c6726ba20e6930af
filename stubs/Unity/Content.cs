// Stand-in for Unity's Resources, GUI, UnityEvent and SceneManagement (UnityEngine): a plain replacement
// so the plugin runs here. Resources answers from the content the game stand-in registers and the objects
// that exist; GUI.Box keeps the texts drawn in a frame for the host to show.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new();

        public void AddListener(UnityAction call) => listeners.Add(call);

        public void Invoke()
        {
            foreach (UnityAction call in listeners.ToArray()) call();
        }
    }
}

namespace UnityEngine.SceneManagement
{
    // The plugin names this namespace in a using line only; there is one scene here.
    internal static class SceneManager
    {
    }
}

namespace UnityEngine
{
    public static class Resources
    {
        // Assets by their path under a Resources folder, in registration order.
        static readonly List<KeyValuePair<string, Object>> assets = new();

        // The game stand-in registers its content here.
        public static void Add(string path, Object asset) => assets.Add(new KeyValuePair<string, Object>(path, asset));

        public static T Load<T>(string path) where T : Object
            => assets.Where(a => a.Key == path && Object.Alive(a.Value)).Select(a => a.Value).OfType<T>().FirstOrDefault();

        // Everything of type T at the path or in folders below it.
        public static T[] LoadAll<T>(string path) where T : Object
            => assets.Where(a => (a.Key == path || a.Key.StartsWith(path.TrimEnd('/') + "/")) && Object.Alive(a.Value))
                .Select(a => a.Value).OfType<T>().ToArray();

        // Loaded assets and every live object of the type, active or not.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
            => assets.Select(a => a.Value).Concat(Object.Live).OfType<T>().Where(o => Object.Alive(o)).Distinct().ToArray();

        internal static void Reset() => assets.RemoveAll(a => !Object.Alive(a.Value));
    }

    public static class GUI
    {
        // The texts boxed during the current frame's OnGUI.
        public static readonly List<string> Texts = new();

        public static void Box(Rect position, string text) => Texts.Add(text);
    }
}
