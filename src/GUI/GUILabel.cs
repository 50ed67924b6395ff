using System;
using UnityShim;
using Matrix4 = Sce.PlayStation.Core.Matrix4;

/// <summary>
/// GUILabel derives from GUIComponent to display a text string from UI.
/// </summary>
[Serializable]
public class GUILabel : GUIComponent, IGameXml 
{
	/// <summary>
	/// The label text for the label.
	/// </summary>
	private LocalisedString m_labelText = new LocalisedString(string.Empty);
	/// <summary>
	/// The reference path of the font the label is to use.
	/// </summary>
	private GenericResourceBinding<FontResource> m_font = new GenericResourceBinding<FontResource>();
	private Color m_colour = Color.white;
	
	/// <summary>
	/// Rotation value for the label in degrees.
	/// </summary>
	private float m_rotation;
	
	/// <summary>
	/// Transform to handle rotation of the label.
	/// </summary>
	[NonSerialized]
	private Matrix4 m_transform;
	
	/// <summary>
	/// The font line for rendering the label.
	/// </summary>
	[NonSerialized]
	private FontLine m_fontLine;
	
	/// <summary>
	/// If the string requires updating.
	/// </summary>
	[NonSerialized]
	private bool m_needsUpdate;
	
	/// <summary>
	/// Gets the label text.
	/// </summary>
	/// <value>
	/// The label text.
	/// </value>
	public LocalisedString labelText 
	{
		get
		{
			return m_labelText;
		}
		set
		{
			m_labelText = value;
			
			// Check if we are instantiated. If so, rebuild the font line, or
			// else wait for instantiation.
			if(this.instantiated)
			{
				// The new text may have tags or lose them, so the flag is tested again as in
				// Instantiate. Rebuilding the font line needs a bound font resource.
				this.m_needsUpdate = StringManager.instance.ContainsTags(this.m_labelText.localised);
				build_font_line();
			}
		}
	}

	/// <summary>
	/// The label font used to render the text.
	/// </summary>
	public GenericResourceBinding<FontResource> font 
	{
		get
		{
			return m_font;
		}
		set
		{
			m_font = value;
		}
	}

	/// <summary>
	/// The colour.
	/// </summary>
	public Color colour 
	{
		get
		{
			return m_colour;
		}
		set
		{
			m_colour = value;
		}
	}
	
	/// <summary>
	/// Gets or sets the rotation.
	/// </summary>
	/// <value>
	/// The rotation in degrees.
	/// </value>
	public float rotation
	{
		get
		{
			return m_rotation;
		}
		set
		{
			m_rotation = value;
			
			// At zero the previous transform is left in place rather than reset to identity.
			if(m_rotation != 0.0f)
			{
				// The matrices move the pivot to the origin, rotate about Z and move back, so the
				// label turns about its own scaled position; y is flipped against the screen
				// height for the upward axis.
				Matrix4 m1 = new Matrix4(1.0f, 0.0f, 0.0f, 0.0f, 
						        	 		 0.0f, 1.0f, 0.0f, 0.0f, 
						            		 0.0f, 0.0f, 1.0f, 0.0f, 
						            		 -scaledPosition.x, 
					  						 -(UnityShim.Screen.height - scaledPosition.y), 
					  						 0.0f, 1.0f );
			
				Matrix4 m3 = new Matrix4(1.0f, 0.0f, 0.0f, 0.0f, 
						          		 0.0f, 1.0f, 0.0f, 0.0f, 
						          		 0.0f, 0.0f, 1.0f, 0.0f, 
						          		 scaledPosition.x, 
						         		 UnityShim.Screen.height - scaledPosition.y, 
						         		 0.0f, 1.0f );
			
				Matrix4 m2;
				// Degrees become radians; 90 degrees gives about 1.5708.
				Matrix4.RotationZ(rotation * 3.14159f / 180.0f, out m2);
			
				Matrix4.Multiply(ref m2, ref m1, out this.m_transform);
				Matrix4.Multiply(ref m3, ref this.m_transform, out this.m_transform);
			}
			
			// The font line draws the label, so a built one turns with it, zero included.
			if(m_fontLine != null)
			{
				m_fontLine.rotation = m_rotation;
			}
		}
	}
	
	/// <summary>
	/// Wire up, load and create the resource.
	/// </summary>
	protected override void Instantiate()
	{
		base.Instantiate();
		
		// Test if the string needs a replace update: we set a boolean so we
		// don't have to use the ContainsTags method every cycle.
		this.m_needsUpdate = StringManager.instance.ContainsTags(this.labelText.localised);
		
		// Make sure we have somewhere to font to come from.
		if(this.labelText != null && font.resource != null)
		{			
			build_font_line();
		}
	}
	
	/// <summary>
	/// Retire the resource.
	/// </summary>
	protected override void Retire()
	{
		// Make sure we don't have a font handle. This is only called through
		// the Resource.Sweep method, so the application should be sweeping
		// all resources out before destructing at all.
		if(m_fontLine != null)
		{
			m_fontLine.Dispose();
			m_fontLine = null;
		}
		
		// Base retire.
		base.Retire();
	}
	
	/// <summary>
	/// Bind the referenced resources.
	/// </summary>
	public override void ForEachResourceBinding( BindingAction action )
	{
		base.ForEachResourceBinding( action );

		action( font );
	}
	
	protected override void OnUpdate()
	{
		base.OnUpdate();
	}
	
	
	/// <summary>
	/// Draw the label to the screen.
	/// </summary>
	protected override void DoRender(ref float zValue) 
	{ 
		// Render the label normally.
		LabelRender(colour, zValue);
	}
	
	/// <summary>
	/// Renders the label with the specified colour at the given depth.
	/// </summary>
	/// <param name='colour'>
	/// Colour the text.
	/// </param>
	/// <param name='zValue'>
	/// The depth to render at.
	/// </param>
	public void LabelRender(Color colour, float zValue)
	{		
		// Make sure we don't have an empty string.
		if(labelText == null || labelText == LocalisedString.Empty || m_fontLine == null)
		{
			return;
		}
		
		// Check if we need to update our font line.
		if(this.m_needsUpdate)
		{
			// Tagged text is parsed again on every render so its replaced values stay current.
			m_fontLine.text = StringManager.instance.Parse(labelText.localised);
		}
		
		// Update the position for the label.
		TextDimensions dims = m_fontLine.dimensions;
		Vector2 pos = GetDrawPosition(dims.width, dims.height);
		
		m_fontLine.position = pos;

		// Render the text into the rectangle buffer.
		m_fontLine.Render(colour, zValue);
	}

	public override Rect GetRect() 
	{ 
		// Without a built font line (no font bound) the label has no size.
		TextDimensions dims = m_fontLine != null ? m_fontLine.dimensions : new TextDimensions();
		Vector2 pos = GetDrawPosition(dims.width, dims.height);
		
		return new Rect(pos.x, pos.y, dims.width, dims.height);
	}

	/// <summary>
	/// Build the font line texture.
	/// </summary>
	private void build_font_line()
	{ 
		// The old font line is disposed before the new one replaces it, so its handle is not left
		// behind.
		if(m_fontLine != null)
		{
			m_fontLine.Dispose();
			m_fontLine = null;
		}
		
		// Create a new font line.
		m_fontLine = new FontLine(
			                 labelText.localised, 
			                 font.resource.font, 
			             	 m_needsUpdate);

		
		// Set internals.
		m_fontLine.rotationPivot = this.scaledPosition;
		m_fontLine.rotation = this.m_rotation;
		
		// Update the position for the label.
		TextDimensions dims = m_fontLine.dimensions;
		Vector2 pos = GetDrawPosition(dims.width, dims.height);
		
		m_fontLine.position = pos;
	}

    /// <summary>
    /// Reads a state object from xml.
    /// </summary>
    /// <remarks> This methods is called before the Load() method.
    ///  This is used to populate the contents of the resource from the GameXml. The information memebers
    ///  that were invalid read by this method will cause the lfs file system to create a default resource. </remarks>
    /// <param name="reader"> The GameXmlReader accessor for all the parsing methods of the xml. /// </param>
    public override void ReadXML(GameXmlReader reader)
    {
        base.ReadXML(reader);

        labelText = reader.ParseCustom<LocalisedString>("labelText");
        font = reader.ParseCustom<GenericResourceBinding<FontResource>>("font");
        colour = reader.ParseIGameXml<Color>("colour");
        rotation = reader.ParseSingle("rotation");
    }

}
