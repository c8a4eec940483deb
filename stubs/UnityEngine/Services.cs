// Stand-in for the Unity engine: the camera, logging, the data path, JSON, the script attributes,
// and plain stand-ins for sound and gizmos (no sound device and no renderer are rebuilt).
// Written from the calls that the game's scripts make, not from the engine's own code.
using System;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public float aspect = 16f / 9f;

        // The first enabled camera tagged MainCamera.
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));

        // (0, 0) is the bottom left of the view and (1, 1) its top right.
        public Ray ViewportPointToRay(Vector3 position)
        {
            float tan = MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            Vector3 direction = transform.forward
                + transform.right * ((position.x * 2f - 1f) * tan * aspect)
                + transform.up * ((position.y * 2f - 1f) * tan);
            return new Ray(transform.position, direction);
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
    }

    public static class Application
    {
        public static string persistentDataPath => System.IO.Directory.CreateDirectory(Host.PersistentDataPath).FullName;
    }

    // Public fields only, as the engine's serializer; properties are left out.
    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions options = new JsonSerializerOptions
        {
            IncludeFields = true,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { FieldsOnly } }
        };

        private static void FieldsOnly(JsonTypeInfo typeInfo)
        {
            for (int i = typeInfo.Properties.Count - 1; i >= 0; i--)
            {
                if (!(typeInfo.Properties[i].AttributeProvider is FieldInfo)) typeInfo.Properties.RemoveAt(i);
            }
        }

        public static string ToJson(object obj) => JsonSerializer.Serialize(obj, obj.GetType(), options);
        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, options);
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class RangeAttribute : Attribute
    {
        public RangeAttribute(float min, float max)
        {
        }
    }

    // The editor lists the method under this name on the component's menu.
    [AttributeUsage(AttributeTargets.Method)]
    public class ContextMenu : Attribute
    {
        public readonly string menuItem;

        public ContextMenu(string itemName)
        {
            menuItem = itemName;
        }
    }

    public class AudioClip : Object
    {
    }

    // Plain stand-in: there is no sound device, so nothing is played.
    public class AudioSource : Behaviour
    {
        public float spatialBlend;
        public float volume = 1f;

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
        }
    }

    // Plain stand-in: there is no renderer, so nothing is drawn.
    public static class Gizmos
    {
        public static Color color { get; set; }

        public static void DrawWireSphere(Vector3 center, float radius)
        {
        }

        public static void DrawSphere(Vector3 center, float radius)
        {
        }
    }
}
