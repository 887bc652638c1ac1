/*
 * Builds the padlock sprite from a PNG embedded in the assembly; after Load runs, the Sprite
 * property holds it. The bytes are decoded into a non-mipmapped RGBA texture and wrapped in a
 * centred sprite at 100 pixels per unit. A missing resource or a failed decode logs an error and
 * leaves Sprite null.
 */
using System.IO;
using UnityEngine;

namespace KarmaLocking
{
    /// <summary>
    /// The padlock sprite, made at load time from the PNG embedded in this assembly.
    /// </summary>
    internal static class LockSprite
    {
        internal static Sprite Sprite { get; private set; }

        internal static void Load()
        {
            Sprite = LoadSprite("KarmaLocking.lock.png", "texKarmaLock");
        }

        private static Sprite LoadSprite(string resourceName, string name)
        {
            using (Stream stream = typeof(LockSprite).Assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    KarmaLockingPlugin.Log.LogError($"Embedded resource '{resourceName}' is missing.");
                    return null;
                }

                // The buffer is sized to the stream length, and a MemoryStream over that fixed
                // array fills it in place.
                byte[] bytes = new byte[stream.Length];
                using (MemoryStream destination = new MemoryStream(bytes))
                {
                    stream.CopyTo(destination);
                }

                // The 2x2 size is replaced, since LoadImage resizes the texture to the PNG's
                // dimensions.
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = name };
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.filterMode = FilterMode.Bilinear;
                if (!texture.LoadImage(bytes))
                {
                    KarmaLockingPlugin.Log.LogError($"Could not decode '{resourceName}'.");
                    return null;
                }
                // The texture and sprite are built once and held statically, so they are kept
                // alive across scene loads.
                Object.DontDestroyOnLoad(texture);

                // The rect covers the whole image, so a 64x64 PNG gives a sprite 0.64 units wide.
                Sprite sprite = Sprite.Create(texture,
                    new Rect(0f, 0f, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f), 100f);
                sprite.name = name;
                Object.DontDestroyOnLoad(sprite);
                return sprite;
            }
        }
    }
}
