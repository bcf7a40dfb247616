// Stand-in of the Unity 4 engine: renderers, meshes, materials and textures; nothing is drawn.
using System;

namespace UnityEngine
{
  public enum TextureFormat { RGB24 }

  public class Texture : Object
  {
    public int width { get; protected set; }
    public int height { get; protected set; }
  }

  public class Texture2D : Texture
  {
    internal byte[] image;

    /// <summary>
    /// Format and mipmap are ignored and no pixel data is allocated, unlike Unity's texture.
    /// </summary>
    public Texture2D(int width, int height, TextureFormat format, bool mipmap)
    {
      this.width = width;
      this.height = height;
    }

    // The stand-in keeps no pixels: it hands back the JPEG it was loaded from.
    public byte[] EncodeToJPG()
    {
      // PNG data comes back unchanged as PNG, and a texture never loaded gives null; Unity encodes
      // the pixels as JPEG.
      return image;
    }

    // Reads the size from a PNG or JPEG header; other data gives Unity's 8x8 texture.
    internal bool LoadImage(byte[] data)
    {
      int w = 0, h = 0;
      if (data.Length > 24 && data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G')
      {
        w = BigEndian(data, 16, 4);
        h = BigEndian(data, 20, 4);
      }
      else if (data.Length > 4 && data[0] == 0xFF && data[1] == 0xD8)
      {
        for (int at = 2; at + 9 < data.Length && data[at] == 0xFF;)
        {
          byte marker = data[at + 1];
          if (marker >= 0xC0 && marker <= 0xC3)
          {
            h = BigEndian(data, at + 5, 2);
            w = BigEndian(data, at + 7, 2);
            break;
          }
          at += 2 + BigEndian(data, at + 2, 2);
        }
      }
      bool ok = w > 0 && h > 0;
      width = ok ? w : 8;
      height = ok ? h : 8;
      image = ok ? data : null;
      return ok;
    }

    static int BigEndian(byte[] data, int at, int count)
    {
      int v = 0;
      for (int i = 0; i < count; i++) v = (v << 8) | data[at + i];
      return v;
    }

    internal static Texture2D FromImage(byte[] data)
    {
      Texture2D texture = new Texture2D(8, 8, TextureFormat.RGB24, false);
      texture.LoadImage(data);
      return texture;
    }
  }

  public class Material
  {
    public Texture mainTexture;
  }

  public class Mesh : Object { }

  public class Renderer : Component
  {
    public Material material = new Material();
  }

  public class MeshRenderer : Renderer { }

  public class SkinnedMeshRenderer : Renderer
  {
    readonly float[] weights = new float[16];
    public Mesh sharedMesh;
    public Transform[] bones = new Transform[0];

    public void SetBlendShapeWeight(int index, float value) { weights[index] = value; }
    public float GetBlendShapeWeight(int index) { return weights[index]; }
  }
}
