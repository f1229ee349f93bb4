// Stand-in for Unity's rendering types: nothing is drawn, each keeps what is set on it.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextAlignment { Left, Center, Right }

    public sealed class Shader : Object
    {
        public bool isSupported => true;
        /// <summary>Every shader name is taken as one the device supports.</summary>
        public static Shader Find(string name) => new() { name = name };
    }

    public class Texture : Object { }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { }
        public byte[] Data { get; private set; } = [];
        public void LoadRawTextureData(Il2CppStructArray<byte> data) => Data = data.Items;
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public sealed class Material(Shader shader) : Object
    {
        readonly Dictionary<string, Color> colors = new();
        public Shader shader { get; } = shader;
        public Texture mainTexture;
        /// <summary>
        /// This stub answers from two fixed names whatever the shader, whereas Unity checks the
        /// material's shader for the property.
        /// </summary>
        public bool HasProperty(string property) => property is "_BaseColor" or "_Color";
        public void SetColor(string property, Color color) => colors[property] = color;
    }

    public sealed class Mesh : Object
    {
        public Il2CppStructArray<Vector3> vertices;
        public Il2CppStructArray<Vector2> uv;
        public Il2CppStructArray<int> triangles;
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled { get => Enabled; set => Enabled = value; }
        public Material sharedMaterial;
        public int sortingOrder;
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] positions = [];
        public bool useWorldSpace;
        public float startWidth, endWidth;
        public int positionCount { get => positions.Length; set => Array.Resize(ref positions, value); }
        public void SetPosition(int index, Vector3 position) => positions[index] = position;
    }

    public sealed class Font : Object
    {
        public bool dynamic;
        public void RequestCharactersInTexture(string characters, int size) { }
        /// <summary>
        /// This stub always returns false with a zero advance; Unity returns true and the glyph's
        /// metrics for a character that is already in the font texture.
        /// </summary>
        public bool GetCharacterInfo(char character, out CharacterInfo info, int size)
        {
            info = default;
            return false;
        }
    }

    public struct CharacterInfo
    {
        public int advance;
    }

    public sealed class TextMesh : Component
    {
        public string text = "";
        public Font font;
        public int fontSize;
        public float characterSize = 1f;
        public TextAnchor anchor;
        public TextAlignment alignment;
        public bool richText = true;
        public Color color = Color.white;
    }
}
