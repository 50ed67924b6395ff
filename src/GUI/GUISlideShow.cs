using UnityShim;

using System; //for DateTime
using System.IO; //for the directory separator
using System.Collections.Generic;

/// <summary>
/// Full-screen slideshow. The slide index, start time, material and vertex buffer are static, so
/// every instance and the loading splash share one timeline.
/// </summary>
public class GUISlideShow : GUIComponent, IGameXml
{
	public GenericResourceBindings<TextureResource> textures
	{
		get { return m_textures; }
		set { m_textures = value; }
	}

    public GUIButtonLogic endLogic
    {
		get { return m_endLogic; }
		set { m_endLogic = value; }
    }
    
    public string endLogicParam
    {
		get { return m_endLogicParam; }
		set { m_endLogicParam = value; }
    }
		
	public float slideTime
	{
		get { return ms_slideTime; }
		set { ms_slideTime = value; }
	}

	public int skippable
	{
		get { return m_skippable; }
		set { m_skippable = value; }
	}

    private GenericResourceBindings<TextureResource> m_textures = new GenericResourceBindings<TextureResource>();
    private GUIButtonLogic m_endLogic;
    private string m_endLogicParam;
	private int m_skippable = 0;

	// there's a hack here
	// this is so that we can show multiple, completely different gui slide shows
	// e.g., in FrontEnd, we show two different splashes
	// obviously i could do this in the slide show, but i think we want to keep them
	// separate things.

	// so in the major/first splash component, we fire the update event
	// and in the subsequent splash components, we hook that event
	// and process update if we didn't start a new image this time

[NonSerialized]
private static float ms_slideTime = UnityShim.Config.instance.GetFloat("splashTime", 10f);

/// <summary>
/// This index is shared with UpdateInitialSplash. A component created after the loading splash
/// continues from the slide index reached during loading.
/// </summary>
[NonSerialized]
private static int ms_currentTexture = 0;

[NonSerialized]
private static RectVertexBuffer ms_vertexBuffer = create_vertex_buffer();

[NonSerialized]
private static Material ms_material = create_material();

[NonSerialized]
private static List<string> ms_initialTextures = new List<string>();

private static System.DateTime ms_startTime;

[field: NonSerialized]
public static event EventHandler OnIdleUpdate;

	public Texture2D currentTexture
	{
		get
		{
			Texture2D tex = null;
			if (ms_currentTexture<textures.resourceList.Count)
				tex = textures[ms_currentTexture].texture;
			return tex;
		}
	}

	protected override void Instantiate()
	{
		base.Instantiate();
		
		if (textures.Count==0)
			return;
			
		// When the loading splash ran, its texture and start time are kept, so the slide on
		// display is not reset.
		if (ms_initialTextures.Count>0)
			return;

        ms_material.mainTexture = textures[0].texture;
        ms_startTime = System.DateTime.Now;
    }

    protected override void Retire()
    {
        base.Retire();

        if (ms_initialTexture!=null)
        {
            ms_initialTexture.Dispose();
            ms_initialTexture = null;
        }
    }

    public override void ForEachResourceBinding (Resource.BindingAction action)
    {
		base.ForEachResourceBinding (action);

		action (m_textures);
	}


	protected override void OnUpdate()
	{
		base.OnUpdate ();
		
		bool kick_off = false;

		// Bit i of skippable marks slide i as skippable; for example, skippable=5 allows skipping
		// slides 0 and 2.
		if ((1<<ms_currentTexture&skippable) != 0) // working out if we can skip this particular slide
		{
			if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.JoystickButton0))
			{
			    advance_slide();
				kick_off = true;
			}
		}
		
		// After a skip the timer was just reset, so the slide does not advance twice.
		if (check_advance(slideTime))
		{
		    advance_slide();
			kick_off = true;
		}

		// Idle updates go to the other slideshows only on frames when this one did not change
		// slide.
		if (!kick_off && OnIdleUpdate!=null)
			OnIdleUpdate(this, EventArgs.Empty);
	}

	protected override void DoRender(ref float zValue)
	{
		ms_vertexBuffer.Draw(ms_material, zValue);
	}

    public override Rect GetRect()
    {
        Texture2D tex = currentTexture;
        int x = 0;
        int y = 0;
        if (tex!=null)
        {
            x = tex.width;
            y = tex.height;
        }

        Vector2 pos = GetDrawPosition(x, y);

        return new Rect(pos.x, pos.y, x, y);
    }

	private void advance_slide()
	{
		ms_startTime = System.DateTime.Now;
		ms_currentTexture++;
		
		//. whoa - we ran outta splash images
		if (ms_currentTexture>=textures.resourceList.Count)
		{
			GUIButton.FireHandler(this, endLogic, endLogicParam);
			return;
		}
		else
		{
			if (ms_initialTexture!=null)
			{
				ms_initialTexture.Dispose();
				ms_initialTexture = null;
			}
			
			ms_material.mainTexture = currentTexture;
		}
	}

	public static bool check_advance(float slideTime)
	{
		bool ret = false;

        // Local wall-clock time is used rather than game time, so slides keep advancing while game
        // time is paused, as it is during loading.
        TimeSpan time_since_slide_started = System.DateTime.Now - ms_startTime;
        float seconds_since_slide_started = (float)time_since_slide_started.TotalSeconds;
        if (seconds_since_slide_started > slideTime)
		{
        	ret = true;
		}
		
		return ret;
	}

	// GetString gives an empty string if not defined
	public static void ShowInitialSplash()
	{
		// Reads config keys splash0, splash1, and so on, stopping at the first empty one.
		for (int i=0; i<100; i++) // limit ourselves to 100 slides, which is far and away the max we'll use for the initial splash
		{
			string key = "splash"+i;
			string val = Config.instance.GetString(key, "");
			
			if (System.String.IsNullOrEmpty(val))
				break;
				
			ms_initialTextures.Add(val);
		}
		
		//. display the first filename
		if (ms_initialTextures.Count>0)
		{
			// Config paths use '/'; they are converted to the platform separator.
			string path = ms_initialTextures[0].Replace('/', Path.DirectorySeparatorChar);
			ms_initialTexture = Texture2D.FromFile(path);

			display_texture_now(ms_initialTexture);
		}
	}
	
	public static void UpdateInitialSplash()
	{
		bool kick_off = check_advance (ms_slideTime);

		if (kick_off)
		{
			ms_currentTexture++;
			
			if (ms_currentTexture<ms_initialTextures.Count)
			{
				string path = ms_initialTextures[ms_currentTexture].Replace('/', Path.DirectorySeparatorChar);
				// The previous loading texture is disposed before it is replaced.
				if (ms_initialTexture!=null)
					ms_initialTexture.Dispose();
				ms_initialTexture = Texture2D.FromFile(path);

				ms_material.mainTexture = ms_initialTexture;
				
				display_texture_now(ms_initialTexture);
			}
		}
	}


	private static void display_texture_now(Texture2D texture)
	{
		if (texture != null)
		{
			ms_material.mainTexture = texture;

			GL.PushMatrix ();

			//. because we need a full screen quad, no matter if the texture's smaller or not
			GL.current = GL.CalcPixelMatrix ();

			// we need to draw this twice because we have two buffers -
			// one displayed, one drawn into, and we need to update both.
			Camera.BeginRender ();
			
			ms_material.DrawPrimitivesImmediately (Sce.PlayStation.Core.Graphics.DrawMode.TriangleStrip,
				ms_vertexBuffer.sceVertexBuffer, 0, 4, 0);

			Camera.EndRender ();

			Camera.BeginRender ();
			ms_material.DrawPrimitivesImmediately (Sce.PlayStation.Core.Graphics.DrawMode.TriangleStrip,
				ms_vertexBuffer.sceVertexBuffer, 0, 4, 0);
			Camera.EndRender ();

			GL.PopMatrix ();

			ms_startTime = System.DateTime.Now;
		}
	}
	
	private static RectVertexBuffer create_vertex_buffer()
	{
		// Called from static field initializers, which run before any draw, so graphics must be
		// initialised here.
		GraphicsSystem.Init ();

		return new RectVertexBuffer(new Rect(0, 0, Screen.width, Screen.height));
	}

	private static Material create_material()
	{
		GraphicsSystem.Init ();

		//. wheee, where'd i come up with 1?
		int MAT_TEX_UNLIT=1;
		
		// A 1x1 placeholder texture; the real slide texture is assigned before drawing.
		Texture2D tex = new Texture2D(1,1,false);
		return MaterialLibrary.Instance.GetMaterial((MaterialName)MAT_TEX_UNLIT, true, tex);
	}

	[NonSerialized]
	private static UnityShim.Texture2D ms_initialTexture = null;

	/// <summary>
	/// Releases the static graphics objects; once ms_material is set to null, the static methods
	/// that draw with it cannot be used.
	/// </summary>
	public static void Term()
	{
	    if (ms_initialTexture != null)
	    {
	        ms_initialTexture.Dispose();
	        ms_initialTexture = null;
	    }

        if (ms_material != null)
        {
            ms_material.shader.Term();
            ms_material = null;
        }

        if (ms_vertexBuffer != null)
        {
            ms_vertexBuffer.Dispose();
            ms_vertexBuffer = null;
        }
	}

	public override void ReadXML (GameXmlReader reader)
	{
		base.ReadXML (reader);

        textures = reader.ParseCustom<GenericResourceBindings<TextureResource>>("textures");
        endLogic = reader.ParseEnum<GUIButtonLogic>("endLogic");
        endLogicParam = reader.ParseString("endLogicParam");
        
		slideTime = reader.ParseSingle ("slideTime");
		skippable = reader.ParseInt32 ("skippable");
	}

}
