// Stand-in for the Unity engine: the scene, the frame loop, time, input, the cursor and scene
// loading. Host is the host's side (the example and the tests): it resets the engine, keeps prefab
// templates out of the scene, sets each frame's input and runs frames.
// Written from the calls that the game's scripts make, not from the engine's own code.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Host
    {
        internal static readonly List<GameObject> sceneObjects = new List<GameObject>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        internal static readonly List<(MonoBehaviour owner, IEnumerator routine, int frame)> coroutines = new List<(MonoBehaviour, IEnumerator, int)>();
        internal static int frameCount;
        internal static string activeScene = "";

        // The host's: the length of each frame.
        public static float DeltaTime = 1f / 60f;

        // The host's: the folder behind Application.persistentDataPath.
        public static string PersistentDataPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "SkyIsland");

        // The host's: an empty engine, with no scene, no objects and no input.
        public static void Reset()
        {
            sceneObjects.Clear();
            pendingDestroy.Clear();
            coroutines.Clear();
            frameCount = 0;
            activeScene = "";
            Time.time = 0f;
            Input.Clear();
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        // The host's: takes an object and its children out of the scene as a prefab template, which
        // only Instantiate uses.
        public static GameObject MakePrefab(GameObject template)
        {
            sceneObjects.Remove(template);
            foreach (Transform child in template.transform.children)
            {
                MakePrefab(child.gameObject);
            }
            return template;
        }

        // The host's: input for the next frame.
        public static void Press(KeyCode key) => Input.keysDown.Add(key);
        public static void Hold(int button) => Input.buttons.Add(button);
        public static void Axis(string axisName, float value) => Input.axes[axisName] = value;

        // The host's: one frame. Start before a behaviour's first Update, then Update, then the
        // coroutines, then the deferred destroys; the frame's input is cleared at its end.
        public static void Frame()
        {
            frameCount++;
            Time.deltaTime = DeltaTime;
            Time.time += DeltaTime;
            foreach (MonoBehaviour behaviour in RunningBehaviours().Where(b => !b.started))
            {
                behaviour.started = true;
                behaviour.Call("Start");
            }
            foreach (MonoBehaviour behaviour in RunningBehaviours().Where(b => b.started))
            {
                if (!behaviour.destroyed && behaviour.enabled && behaviour.gameObject.activeInHierarchy) behaviour.Call("Update");
            }
            foreach (var coroutine in coroutines.ToArray())
            {
                if (coroutine.owner == null || (coroutine.frame < frameCount && !coroutine.routine.MoveNext()))
                {
                    coroutines.Remove(coroutine);
                }
            }
            FlushDestroys();
            Input.Clear();
        }

        internal static void FlushDestroys()
        {
            while (pendingDestroy.Count > 0)
            {
                Object[] batch = pendingDestroy.ToArray();
                pendingDestroy.Clear();
                foreach (Object obj in batch) obj.DestroyNow();
            }
            sceneObjects.RemoveAll(go => go.destroyed);
        }

        private static MonoBehaviour[] RunningBehaviours()
        {
            return Object.FindObjectsOfType<MonoBehaviour>().Where(b => b.enabled).ToArray();
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public enum KeyCode
    {
        Tab,
        R,
        I,
        F5,
        F9
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();
        internal static readonly HashSet<int> buttons = new HashSet<int>();
        internal static readonly Dictionary<string, float> axes = new Dictionary<string, float>();

        public static bool GetKeyDown(KeyCode key) => keysDown.Contains(key);
        public static bool GetMouseButton(int button) => buttons.Contains(button);
        public static float GetAxis(string axisName) => axes.TryGetValue(axisName, out float value) ? value : 0f;

        internal static void Clear()
        {
            keysDown.Clear();
            buttons.Clear();
            axes.Clear();
        }
    }

    public enum CursorLockMode
    {
        None,
        Locked
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() => new Scene { name = Host.activeScene };

        // Makes the scene active, then destroys every object that DontDestroyOnLoad did not keep.
        public static void LoadScene(string sceneName)
        {
            Host.activeScene = sceneName;
            foreach (GameObject go in Host.sceneObjects.Where(go => go.transform.parent == null && !go.keepOnLoad).ToArray())
            {
                go.DestroyNow();
            }
            Host.FlushDestroys();
        }
    }
}
