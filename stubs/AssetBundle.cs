// Stand-in for Unity's AssetBundle and Addressables. A bundle here is plain text: an asset path a
// line at the left edge (its type from the extension), and under a .prefab its objects, one a line,
// indented one space a level: "name | Full.TypeName field=value ... | ...". A value is a
// string, a bool, or an asset path or a path under the prefab's root (lists split by ';').
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        static readonly Dictionary<string, Type> kinds = new Dictionary<string, Type>
        {
            [".mat"] = typeof(Material), [".shader"] = typeof(Shader), [".mesh"] = typeof(Mesh), [".png"] = typeof(Sprite),
        };

        readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        // Lookup ignores case and takes '\' as '/'.
        static string Key(string path) => path.Replace('\\', '/').ToLowerInvariant();

        public T LoadAsset<T>(string name) where T : Object => assets.TryGetValue(Key(name), out var asset) ? asset as T : null;

        public static AssetBundle LoadFromStream(Stream stream)
        {
            var bundle = new AssetBundle();
            var fields = new List<(Component component, Transform root, string field, string value)>();
            var path = "";
            var levels = new List<Transform>();
            foreach (var line in new StreamReader(stream).ReadToEnd().Split('\n').Select(l => l.TrimEnd('\r')))
            {
                var text = line.Trim();
                if (text == "" || text.StartsWith("#")) continue;
                var depth = line.Length - line.TrimStart().Length;
                if (depth == 0)
                {
                    path = text;
                    if (kinds.TryGetValue(Path.GetExtension(path), out var kind))
                    {
                        var asset = (Object)Activator.CreateInstance(kind);
                        asset.name = Path.GetFileNameWithoutExtension(path);
                        bundle.assets[Key(path)] = asset;
                    }
                    continue;
                }
                var parts = text.Split('|');
                var gameObject = new GameObject(parts[0].Trim());
                if (depth == 1)
                {
                    gameObject.asset = true;
                    bundle.assets[Key(path)] = gameObject;
                    levels.Clear();
                }
                else
                {
                    gameObject.transform.SetParent(levels[depth - 2]);
                    levels.RemoveRange(depth - 1, levels.Count - depth + 1);
                }
                levels.Add(gameObject.transform);
                foreach (var words in parts.Skip(1).Select(p => p.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)))
                {
                    var component = gameObject.AddComponent(AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(words[0])).First(t => t != null));
                    fields.AddRange(words.Skip(1).Select(w => w.Split(new[] { '=' }, 2)).Select(f => (component, levels[0], f[0], f[1])));
                }
            }
            // Set once every asset exists, so a value may name any of them.
            foreach (var (component, root, field, value) in fields) bundle.SetField(component, field, value, root);
            return bundle;
        }

        // "a.b" sets field b of the struct in field a.
        void SetField(object target, string name, string value, Transform root)
        {
            var dot = name.IndexOf('.');
            var field = target.GetType().GetField(dot < 0 ? name : name.Substring(0, dot), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (dot < 0)
            {
                field.SetValue(target, Parse(field.FieldType, value, root));
                return;
            }
            var inner = field.GetValue(target);
            SetField(inner, name.Substring(dot + 1), value, root);
            field.SetValue(target, inner);
        }

        object Parse(Type type, string value, Transform root)
        {
            if (type.IsGenericType)
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (var item in value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)) list.Add(Parse(type.GetGenericArguments()[0], item, root));
                return list;
            }
            if (!typeof(Object).IsAssignableFrom(type)) return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            if (assets.TryGetValue(Key(value), out var asset)) return asset;
            var found = root.Find(value);
            return type == typeof(GameObject) ? found.gameObject : (object)found.gameObject.components.FirstOrDefault(type.IsInstanceOfType);
        }
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        // Filled by the game stand-in with the game's own content.
        public static AssetBundle catalog;

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object
        {
            var asset = catalog?.LoadAsset<T>((string)key);
            if (!asset) Debug.LogError($"InvalidKeyException: No Location found for Key={key}");
            return new AsyncOperationHandle<T>(asset);
        }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<T>
    {
        readonly T result;
        public AsyncOperationHandle(T result) { this.result = result; }

        // The load already finished when the handle was made.
        public T WaitForCompletion() => result;
    }
}
