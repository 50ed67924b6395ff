/*
 * Two-dimensional texture whose factory methods load a platform texture from a file and wrap it
 * with its size, a lowercase name and linear filtering.
 */
using System;
using System.IO;

using Sce.PlayStation.Core.Graphics;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Imaging;


namespace UnityShim
{
  public class Texture2D : Texture
  {
    public Texture2D() : base() {
    }

    /// <summary>
    /// Records only the size; no platform texture exists until sceTexture is assigned.
    /// </summary>
    public Texture2D( int width, int height, bool mipMap ) 
    {
        this.width = width;
        this.height = height;
    }
    
    public void ReadPixels( Rect rect, int destX, int destY)
    {
        if (isDisposed) 
        {
            throw new ObjectDisposedException(GetType().Name);
        }
    }
    
    public byte[]   EncodeToPNG() {
        if (isDisposed) 
        {
            throw new ObjectDisposedException(GetType().Name);
        }
        return null;
    }

    public static Texture2D FromFile( string fileName )
    {
        return FromFile( fileName, Sce.PlayStation.Core.Graphics.PixelFormat.Rgba );
    }
    
    /// <summary>
    /// Loads without mipmaps in the given format, which defaults to Rgba. Example: a path ending in
    /// Hero.PNG gives the name "hero".
    /// </summary>
    public static Texture2D FromFile( string fileName, Sce.PlayStation.Core.Graphics.PixelFormat format )
    {
        // Load sce texture and create texture object from it.
        Sce.PlayStation.Core.Graphics.Texture2D sceTexture = new Sce.PlayStation.Core.Graphics.Texture2D( fileName, false, format );
        Texture2D       texture = new Texture2D( sceTexture.Width, sceTexture.Height, true );
        
        texture.sceTexture = sceTexture;
        texture.name = Path.GetFileNameWithoutExtension(fileName).ToLower();
        
        // Assigning sceTexture already applied the default linear filter; this sets it again
        // explicitly.
        texture.filter = Filter.LINEAR;

        return texture;
    }
  }
}
