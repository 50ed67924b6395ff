/*
 * Base texture type that owns one platform texture and tracks its size, sampling filter and a
 * caller-set opacity flag. Assigning a platform texture disposes the previous one and applies the
 * current filter, and changing the filter reapplies it. Disposal follows the standard pattern.
 * Dispose releases the platform texture and suppresses finalisation, while the finaliser only
 * marks the object disposed. After either one, the size and texture accessors throw
 * ObjectDisposedException.
 */
using System;

using Sce.PlayStation.Core.Graphics;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Imaging;


namespace UnityShim
{
  public class Texture : UnityEngine.Object, IDisposable
  {
    int                 m_width;
    int                 m_height;
    
    Sce.PlayStation.Core.Graphics.Texture2D           m_sceTexture;
    
    bool                m_isDisposed;
    bool                m_opaque;

    #region Enumerators
    /// <summary>
    /// BILINEAR is an alias of LINEAR; anything other than NEAREST maps to linear sampling.
    /// </summary>
    public enum Filter
    {
        NEAREST,
        LINEAR,
        BILINEAR = LINEAR
    };
    #endregion Enumerators
    
    /// <summary>
    /// Size is stored as given and is not checked against the platform texture.
    /// </summary>
    public int          width { get  {
                                            if (isDisposed) 
                                            {
                                                throw new ObjectDisposedException(GetType().Name);
                                            }
                                            return m_width; 
                                        }
                                        set { 
                                            if (isDisposed) 
                                            {
                                                throw new ObjectDisposedException(GetType().Name);
                                            }
                                            m_width = value; 
                                        }
                                    }
    public int          height { get    {   if (isDisposed) 
                                            {
                                                throw new ObjectDisposedException(GetType().Name);
                                            }
                                            return m_height; 
                                        }
                                        set { 
											if (isDisposed) 
											{
												throw new ObjectDisposedException(GetType().Name);
											}
											m_height = value; 
									   }
                                    }
    public Sce.PlayStation.Core.Graphics.Texture2D    sceTexture {    get {
												if (isDisposed) 
												{
													throw new ObjectDisposedException(GetType().Name);
												}
												return m_sceTexture; 
                                            }
                                            set {
                                                if (isDisposed) 
                                                {
                                                    throw new ObjectDisposedException(GetType().Name);
                                                }
                                                
                                                // The wrapper owns its platform texture, so
                                                // replacing it disposes the old one, and a texture
                                                // handed over here must not be used elsewhere
                                                // afterwards.
                                                if ( m_sceTexture != null ) {
                                                    // if we're overwriting this texture - dipose of it
                                                    m_sceTexture.Dispose();
                                                    m_sceTexture = null;
                                                }
                                                
                                                m_sceTexture = value;
                                                if ( m_sceTexture != null ) {
                                                    TextureFilterMode f = m_filter == Filter.NEAREST ? TextureFilterMode.Nearest : TextureFilterMode.Linear;
                                                    // Mipmap filtering is disabled whether or not the
                                                    // texture has mipmaps.
                                                    m_sceTexture.SetFilter( f, f, TextureFilterMode.Disabled );
                                                }
                                            }
                                        }

    #region Fields
	private Filter m_filter = Filter.LINEAR;
	#endregion Fields
    
    /// <summary>
    /// Reads through sceTexture, so changing the filter after disposal throws. Before a texture is
    /// assigned, the value is only stored and is applied on assignment.
    /// </summary>
    public Filter filter { get { return m_filter; }
                                        set {
                                                m_filter = value;
                                                if ( sceTexture != null ) {
                                                    TextureFilterMode f = m_filter == Filter.NEAREST ? TextureFilterMode.Nearest : TextureFilterMode.Linear;
                                                    sceTexture.SetFilter( f, f, TextureFilterMode.Disabled );
                                                }
    }     
    }


	#region Constructors
	public Texture()
	{
	}
	#endregion Constructors
    
    
    #region Disposal
    /// <summary>
    /// Destructor to release resources when disposal fails to do so
    /// </summary>
    ~Texture()
    {
		// Passing false leaves the managed platform texture untouched and only sets the disposed
		// flag.
		Dispose(false);
    }

	/// <summary>
	/// Used to determine if this object has been disposed.
	/// </summary>
	protected bool isDisposed
	{
		get 
		{
			return m_isDisposed;
		}
	}
	/// <summary>
	/// Public interface for disposing of resources by user.
	/// </summary>
	public void Dispose()
	{
		// Suppresses the finaliser because the platform texture has already been released.
		Dispose(true);
		GC.SuppressFinalize(this);
	}

    /// <summary>
    /// Never derived from pixel data. It defaults to false and is read by Material when computing
    /// opacity.
    /// </summary>
    public bool opaque { get { return m_opaque; } set { m_opaque = value; }}
    
	/// <summary>
	/// Overrideable disposing method for sub classes.
	/// </summary>
	/// <param name="disposing">Bool flag to indicate if
	/// the object is disposing (true) or finalizing (false)</param>
	protected virtual void Dispose(bool disposing)
	{
		// The release step runs at most once; later calls only set the flag again. Subclasses
		// override this to free their own resources and then call it.
		if (!m_isDisposed) 
		{
			if (disposing) 
			{
				if (m_sceTexture != null) 
				{
					m_sceTexture.Dispose();
					m_sceTexture = null;
				}
                // Cleared along with the texture, so a disposed texture carries no name.
                name = null;
			}
		}

		m_isDisposed = true;
    }
    #endregion Disposal

  }
}
