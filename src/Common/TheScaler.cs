/*
 * Computes factors that shrink texture sizes and map coordinates when the screen is narrower than
 * the layout width, plus a tap count. The singleton sets them from the screen size, and
 * nativeResolution can reset them for another base width.
 */
using System;
using UnityShim;
using Sce.PlayStation.Core.Graphics;

public class TheScaler
{
	Vector2		m_textureScale;
	Vector2		m_coordScale;
	Vector2		m_coordUnScale;
	int			m_taps;

	// Special scaling materials (one pass)
	public Material HorizontalMaterial
	{
		get { throw new System.NotImplementedException(); }
	}
	public Material VerticalMaterial
	{
		get { throw new System.NotImplementedException(); }
	}


	Material m_horizMaterial = null;
	Material m_vertMaterial = null;

	static TheScaler ms_instance = null;
	bool		m_needScale = true;
	public static TheScaler Instance
	{
		get
		{
			if ( ms_instance == null )
			{
				lock(typeof(TheScaler))
				{
					if (ms_instance == null)
					{
						ms_instance = new TheScaler();
					}
				}
			}
			return ms_instance;
		}
	}
	
	public bool needScale
	{
		get {
			return m_needScale;
		}
	}
	
	private TheScaler()
	{
		SetResolution( Screen.width, Screen.height );
	}

	// Initialise the scaled based on the superscaled resolution.
	private void SetResolution( int width, int height )
	{
		float scale = 1.0f;
		bool needsScaling = true;

		switch( width )
		{
		case 1920: scale =  1.000f; needsScaling = false; break;
		case 1280: scale =  1.500f; break;
		case 1024: if( height == 480 ) scale = 2.250f ; else scale = 1920.0f / width; break;
		case  960: scale =  2.000f; break;
		case  854: scale =  2.250f; break;
		case  800: scale =  2.400f; break;
		default:   scale = 1920.0f / width; break;
		}

		m_needScale = needsScaling;
		
		m_textureScale.x = m_textureScale.y = 1.0f / scale;
		m_coordScale.x = m_coordScale.y = m_textureScale.x * 1.50f;
		m_coordUnScale.x = m_coordUnScale.y = 1.0f / m_coordScale.x;
		m_taps = (int)Mathf.Ceiling( scale );
	}

	/// <summary>
	/// Here scale is native / screen width, and coordinates use texture scale times native / 1280.
	/// Native 1920 on a 960-wide screen gives 0.5 and 0.75. m_taps is not changed.
	/// </summary>
	public int nativeResolution
	{
		set
		{
		int native = value;
		int width = Screen.width;
		int height = Screen.height;

		float scale = 1.0f;
		m_needScale = false;
		
		if (width != native)
		{
		    Debug.LogWarning( "Not running at the resolution the texture set was made for" );
		    scale = (float)native / width;
			m_needScale = true;
		}
		
		m_textureScale.x = m_textureScale.y = 1.0f / scale;
		m_coordScale.x = m_coordScale.y = m_textureScale.x * (native / 1280.0f);
		m_coordUnScale.x = m_coordUnScale.y = 1.0f / m_coordScale.x;
		}
	}

	/// <summary>
	/// Example: 256 by 128 at texture scale 0.5 becomes 128 by 64, rounded to the nearest whole
	/// value.
	/// </summary>
	public void ScaleTexture( ref int width, ref int height )
	{
		width = (int)(Mathf.Round( width * m_textureScale.x ));
		height = (int)(Mathf.Round( height * m_textureScale.y ));
	}
	
	public void ScaleCoord( ref Vector2 coord )
	{
		coord.x = Mathf.Round( coord.x * m_coordScale.x );
		coord.y = Mathf.Round( coord.y * m_coordScale.y );
	}
	
	public void ScaleCoord( ref int x, ref int y )
	{
		x = (int)Mathf.Round( x * m_coordScale.x );
		y = (int)Mathf.Round( y * m_coordScale.y );
	}

	public void UnScaleCoord( ref Vector2 coord )
	{
		coord.x = Mathf.Round( coord.x * m_coordUnScale.x );
		coord.y = Mathf.Round( coord.y * m_coordUnScale.y );
	}
}
