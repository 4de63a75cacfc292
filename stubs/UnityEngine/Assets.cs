// Stand-in for Unity's assets and rendering (a renderer): an asset bundle file gives an empty
// prefab of the asked name that is not in the scene; sprites, shaders and materials draw nothing.
using System.IO;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        public static AssetBundle LoadFromFile(string path) => File.Exists(path) ? new AssetBundle { name = Path.GetFileName(path) } : null;

        public T LoadAsset<T>(string assetName) where T : Object => new GameObject(assetName, false) as T;
    }

    public sealed class Sprite : Object
    {
    }

    public sealed class Shader : Object
    {
        /// <summary>No shaders exist without a renderer.</summary>
        public static Shader Find(string shaderName) => null;
    }

    public sealed class Material : Object
    {
        public Shader shader { get; set; }
    }

    public class Renderer : Component
    {
        public Material[] materials { get; set; } = new Material[0];
    }
}
