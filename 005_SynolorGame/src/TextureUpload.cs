using Microsoft.Xna.Framework.Graphics;

namespace Synolor.Game;

/// <summary>Uploads a whole texture's texels, counting the uploads for the frame log.</summary>
public static class TextureUpload
{
    /// <summary>How many uploads went straight to the texture.</summary>
    public static int Direct { get; private set; }

    public static void Set<T>(this Texture2D texture, T[] data) where T : struct
    {
        texture.SetData(data);
        Direct++;
    }
}
