// Stand-in for the Unity engine (UnityEngine.AssetBundle): the placeholder bundle is a plain text file listing one asset
// name per line; a listed name loads as a blank asset of the asked type, any other name as null; not the real engine.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        private readonly List<string> assetNames = new List<string>();
        private readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path))
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            AssetBundle bundle = new AssetBundle { name = Path.GetFileName(path) };
            foreach (string line in File.ReadAllLines(path))
            {
                if (line.Trim().Length > 0)
                {
                    bundle.assetNames.Add(line.Trim());
                }
            }
            return bundle;
        }

        /// <summary>
        /// Names come back exactly as written in the list file, while Unity returns the bundle's
        /// asset paths in lower case.
        /// </summary>
        public string[] GetAllAssetNames() => assetNames.ToArray();

        public T LoadAsset<T>(string name) where T : Object => LoadAsset(name, typeof(T)) as T;

        public Object LoadAsset(string name, Type type)
        {
            string listed = assetNames.Find(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
            if (listed == null)
            {
                return null;
            }
            string key = listed + "\n" + type.FullName;
            if (!loaded.TryGetValue(key, out Object asset) || asset == null)
            {
                asset = Blank(listed, type);
                loaded[key] = asset;
            }
            return asset;
        }

        public T[] LoadAllAssets<T>() where T : Object
        {
            List<T> assets = new List<T>();
            foreach (string listed in assetNames)
            {
                if (LoadAsset(listed, typeof(T)) is T asset)
                {
                    assets.Add(asset);
                }
            }
            return assets.ToArray();
        }

        private static Object Blank(string name, Type type)
        {
            Object asset;
            if (type == typeof(GameObject))
            {
                // A prefab asset: not part of any scene, runs no life cycle; Instantiate makes live copies.
                return new GameObject(name) { m_IsAsset = true };
            }
            else if (type == typeof(Texture2D) || type == typeof(Texture))
            {
                asset = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            }
            else if (type == typeof(Sprite))
            {
                asset = Sprite.Create(new Texture2D(1, 1, TextureFormat.RGBA32, false) { name = name }, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f));
            }
            else if (type == typeof(AudioClip))
            {
                asset = AudioClip.Create(name, 0, 1, 44100, false);
            }
            else if (type == typeof(Material))
            {
                asset = new Material(Shader.Find("Standard"));
            }
            else if (type == typeof(Shader))
            {
                asset = Shader.Find(name);
            }
            else if (!type.IsAbstract && typeof(Object).IsAssignableFrom(type) && !typeof(Component).IsAssignableFrom(type))
            {
                asset = (Object)Activator.CreateInstance(type, true);
            }
            else
            {
                return null;
            }
            asset.name = name;
            return asset;
        }
    }
}
