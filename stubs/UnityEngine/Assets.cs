// Stand-in for the Unity engine's assets, rendering, sound and text types. The art of a bundle is not
// here: a bundle is read in a plain text form, one asset a line, its path, then the component types of
// a prefab's root (for a .shader path, the shader's name), separated by ';'.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        private readonly List<KeyValuePair<string, Object>> assets = new List<KeyValuePair<string, Object>>();

        /// <summary>
        /// Always false here; Unity reports whether the bundle holds scenes.
        /// </summary>
        public bool isStreamedSceneAssetBundle => false;

        public static AssetBundle LoadFromStream(Stream stream)
        {
            var bundle = new AssetBundle();
            using var reader = new StreamReader(stream, System.Text.Encoding.UTF8, true, 1024, true);
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                string[] parts = line.Split(';').Select(x => x.Trim()).ToArray();
                if (parts[0].Length == 0)
                    continue;
                bundle.assets.Add(new KeyValuePair<string, Object>(parts[0].ToLowerInvariant(), CreateAsset(parts)));
            }
            return bundle;
        }

        private static Object CreateAsset(string[] parts)
        {
            string fileName = Path.GetFileNameWithoutExtension(parts[0]);
            if (parts[0].EndsWith(".shader", StringComparison.OrdinalIgnoreCase))
                return new Shader { name = parts.Length > 1 ? parts[1] : fileName };
            var prefab = new GameObject(fileName);
            prefab.MarkAsset();
            foreach (string typeName in parts.Skip(1))
            {
                Type type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(typeName)).FirstOrDefault(t => t != null);
                if (type == null || !typeof(Component).IsAssignableFrom(type))
                    Debug.LogWarning("AssetBundle: unknown component type " + typeName);
                else
                    prefab.AddComponent(type);
            }
            return prefab;
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            string wanted = name.ToLowerInvariant();
            return assets.Where(a => a.Key == wanted || Path.GetFileNameWithoutExtension(a.Key) == wanted)
                .Select(a => a.Value).OfType<T>().FirstOrDefault();
        }

        public T[] LoadAllAssets<T>() where T : Object => assets.Select(a => a.Value).OfType<T>().ToArray();

        public string[] GetAllAssetNames() => assets.Select(a => a.Key).ToArray();
    }

    public class Shader : Object
    {
        internal Shader()
        {
        }
    }

    public class Material : Object
    {
        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Shader shader { get; set; }
    }

    public class Renderer : Component
    {
        /// <summary>
        /// Two unlinked arrays here. In Unity, materials gives instanced copies of sharedMaterials,
        /// so what one holds follows from the other.
        /// </summary>
        public Material[] sharedMaterials = new Material[0];
        public Material[] materials = new Material[0];
    }

    public class MeshRenderer : Renderer
    {
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => Activator.CreateInstance<T>();
    }

    public class Texture2D : Object
    {
    }

    public class Sprite : Object
    {
    }

    public class AudioSource : Behaviour
    {
        public Audio.AudioMixerGroup outputAudioMixerGroup;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }

    public class AudioMixer : Object
    {
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        public UnityEngine.Object font;
        public object color;
        public float fontSize;
        public object fontStyle;
        public float fontSizeMax;
        public object fontFeatures;
        public UnityEngine.Material fontSharedMaterial;
        public UnityEngine.Material[] fontSharedMaterials;
        public UnityEngine.Material fontMaterial;
        public UnityEngine.Material[] fontMaterials;
    }
}
