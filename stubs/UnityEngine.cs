// Stand-in for the Unity engine (UnityEngine core, UI and EventSystems), not Unity itself: objects
// with a lifetime, game objects with components and a transform tree, the engine messages that the
// plug-in uses (Awake, OnEnable, LateUpdate, OnDestroy), and a texture that reads a PNG's size.
// Nothing is drawn. StandIn.Game runs the frames.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using StandIn;

namespace UnityEngine
{
    public class Object
    {
        private bool destroyed;

        public string name { get; set; }

        /// <summary>A destroyed object tests false, like a missing one.</summary>
        public static implicit operator bool(Object obj)
        {
            return !ReferenceEquals(obj, null) && !obj.destroyed;
        }

        /// <summary>Destroys the object at once; a GameObject takes its children and components with it.</summary>
        public static void Destroy(Object obj)
        {
            if (obj)
            {
                // Unity destroys an object only at the end of the frame. In this stub the flag and
                // the cleanup take effect at once.
                obj.destroyed = true;
                obj.OnDestroyed();
            }
        }

        /// <summary>There are no scene loads here, so every object outlives them already.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        /// <summary>The live components of this type on active game objects.</summary>
        public static T[] FindObjectsOfType<T>() where T : Component
        {
            return Component.live.OfType<T>().Where(component => component.gameObject.activeInHierarchy).ToArray();
        }

        internal virtual void OnDestroyed()
        {
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        /// <summary>Adds the components in order; with RectTransform among them, that is the transform.</summary>
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            activeSelf = true;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transform);
            foreach (Type type in components.Where(type => type != typeof(RectTransform)))
            {
                AddComponent(type);
            }
        }

        public Transform transform { get; }

        public int layer { get; set; }

        public bool activeSelf { get; private set; }

        internal bool activeInHierarchy => activeSelf && (!transform.parent || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            // Unity calls OnEnable and OnDisable on the behaviours when the active state changes.
            // This stub only sets the flag.
            activeSelf = value;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        /// <summary>Runs the new behaviour's Awake, then its OnEnable while this object is active.</summary>
        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type);
            Attach(component);
            if (component is MonoBehaviour behaviour)
            {
                behaviour.Send("Awake");
                if (activeInHierarchy)
                {
                    behaviour.Send("OnEnable");
                }
            }
            return component;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            Component.live.Add(component);
        }

        internal override void OnDestroyed()
        {
            transform.SetParent(null, false);
            foreach (Transform child in transform.children.ToArray())
            {
                Destroy(child.gameObject);
            }
            foreach (Component component in components.ToArray())
            {
                Destroy(component);
            }
        }
    }

    public class Component : Object
    {
        internal static readonly List<Component> live = new List<Component>();

        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        internal override void OnDestroyed()
        {
            (this as MonoBehaviour)?.Send("OnDestroy");
            gameObject.components.Remove(this);
            live.Remove(this);
        }
    }

    public class MonoBehaviour : Component
    {
        /// <summary>Runs the engine message of that name if this behaviour or a base of it declares one.</summary>
        internal void Send(string message)
        {
            for (Type type = GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    Game.Invoke(method, this);
                    return;
                }
            }
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            this.parent?.children.Remove(this);
            // worldPositionStays is ignored, because this transform holds no position.
            this.parent = parent;
            parent?.children.Add(this);
        }

        public void SetAsLastSibling()
        {
            // On a transform with no parent this throws, unlike Unity, which reorders the object
            // among the root objects.
            parent.children.Remove(this);
            parent.children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }

        public Vector2 anchorMax { get; set; }

        public Vector2 pivot { get; set; }

        public Vector2 offsetMin { get; set; }

        public Vector2 offsetMax { get; set; }
    }

    public class CanvasRenderer : Component
    {
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0f, 0f);
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum TextureWrapMode
    {
        Clamp = 1
    }

    public enum FilterMode
    {
        Bilinear = 1
    }

    public class Texture2D : Object
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            // The format and mipChain arguments are ignored, and no pixels are allocated.
            this.width = width;
            this.height = height;
        }

        public int width { get; internal set; }

        public int height { get; internal set; }

        public TextureWrapMode wrapMode { get; set; }

        public FilterMode filterMode { get; set; }
    }

    public static class ImageConversion
    {
        private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>
        /// Takes a PNG's size from its IHDR header; the pixels are not decoded, as nothing here
        /// draws them. Any other bytes are refused.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            // Unity also loads JPG data, which returns false here.
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(PngSignature) || Encoding.ASCII.GetString(data, 12, 4) != "IHDR")
            {
                return false;
            }
            tex.width = BigEndianInt(data, 16);
            tex.height = BigEndianInt(data, 20);
            return true;
        }

        private static int BigEndianInt(byte[] data, int offset)
        {
            return data[offset] << 24 | data[offset + 1] << 16 | data[offset + 2] << 8 | data[offset + 3];
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            // Rect, pivot and pixelsPerUnit are ignored; the sprite only keeps the texture.
            return new Sprite { texture = texture };
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            // This writes to standard output rather than Unity's log, so the tests' Output helper
            // can capture it.
            System.Console.WriteLine(message);
        }
    }
}

namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
        public Sprite sprite { get; set; }

        public bool preserveAspect { get; set; }

        public bool raycastTarget { get; set; }
    }

    public class LayoutElement : MonoBehaviour
    {
        public bool ignoreLayout { get; set; }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        /// <summary>
        /// Unity sets this when an EventSystem is enabled. In this stub it stays null until it is
        /// assigned.
        /// </summary>
        public static EventSystem current { get; set; }
    }
}
