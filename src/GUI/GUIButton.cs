using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using UnityShim;
using Matrix4 = Sce.PlayStation.Core.Matrix4;

/// <summary>
/// A button allows the user to perform an action when clicked on.
/// </summary>
[Serializable]
public class GUIButton : GUILabel, IGameXml 
{
	/// <summary>
	/// Method signature for a delegate to handle the button events.
	/// </summary>
	public delegate void ButtonHandler(GUIComponent component, string logicParam);
	
	/// <summary>
	/// The type of the button.
	/// </summary>
	private GUIButtonType m_type;
	private GUIButtonLogic m_logic;
	
	// Sound Fx.
	SoundEffect m_selectActiveSFX;
	SoundEffect m_selectInactiveSFX;
	
	/// <summary>
	/// Constant offset for rendering the highlighted selected state.
	/// </summary>
	const float SELECTED_Z_OFFSET = 1.0f;
	
	/// <summary>
	/// Constant offset for rendering the text in the middle of the button.
	/// </summary>
	const float TEXT_Z_OFFSET = 2.0f;
	
	private bool m_selected = false;
	
	/// <summary>
	/// The logic param used with the logic event to determine the target
	/// of the logic.
	/// </summary>
	private string m_logicParam = "";
	
	[XmlIgnore]
	public GenericResourceBinding<TextureResource> m_activeTexture = new GenericResourceBinding<TextureResource>();
	
	[XmlIgnore]
	public GenericResourceBinding<TextureResource> m_disabledTexture = new GenericResourceBinding<TextureResource>();
	
	[XmlIgnore]
	public GenericResourceBinding<TextureResource> m_highlightTexture = new GenericResourceBinding<TextureResource>();
	
	[NonSerialized]
	private Texture2D m_textureActive = null;
	[NonSerialized]
	private Texture2D m_textureDisabled = null;
	[NonSerialized]
	private Texture2D m_textureHighlight = null;
	
	[NonSerialized]
	private IntVector2 m_dimensions;
	
	[NonSerialized]
	private RectVertexBuffer m_vertexBuffer; 
	[NonSerialized]
	private Material m_activeMaterial;
	[NonSerialized]
	private Material m_disabledMaterial;
	[NonSerialized]
	private Material m_highlightMaterial;
	
	/// <summary>
	/// Responds to keyboard button.
	/// </summary>
	private KeyCode m_keyboardShortcut = KeyCode.None;
	
	/// <summary>
	/// The positional offset of the button text.
	/// </summary>
	private IntVector2 m_textOffset = IntVector2.Zero;
	
	/// <summary>
	/// The colour of the disabled text.
	/// </summary>
	private Color m_disabledTextColour = Color.white;
	
	/// <summary>
	/// Action delegates.
	/// </summary>
	private static Dictionary<GUIButtonLogic, ButtonHandler> s_actions = new Dictionary<GUIButtonLogic, ButtonHandler>();
	
	private bool m_active = true;


	/// <summary>
	/// the button texture to use.
	/// </summary>
	public GenericResourceBinding<TextureResource> activeTexture 
	{
		get
		{
			return  m_activeTexture;
		}
		set
		{
			m_activeTexture = value;
		}
	}

	/// <summary>
	/// the button texture to use.
	/// </summary>
	public GenericResourceBinding<TextureResource> disabledTexture 
	{
		get
		{
			return  m_disabledTexture;
		}
		set
		{
			m_disabledTexture = value;
		}
	}

	/// <summary>
	/// the button texture to use.
	/// </summary>
	public GenericResourceBinding<TextureResource> highlightTexture 
	{
		get
		{
			return  m_highlightTexture;
		}
		set
		{
			m_highlightTexture = value;
		}
	}

	/// <summary>
	/// Type of the button to use.
	/// </summary>
	public GUIButtonType type 
	{
		get
		{
			return this.m_type;
		}
		set
		{
			this.m_type = value;
		}
	}
	
	/// <summary>
	/// Gets or sets the logic event.
	/// </summary>
	/// <value>
	/// The logic.
	/// </value>
	public GUIButtonLogic logic 
	{
		get
		{
			return this.m_logic;
		}
		set
		{
			this.m_logic = value;
		}
	}
	
	/// <summary>
	/// Gets or sets the logic parameter.
	/// </summary>
	/// <value>
	/// The logic parameter.
	/// </value>
	public string logicParam 
	{
		get
		{
			return this.m_logicParam;
		}
		set
		{
			this.m_logicParam = value;
		}
	}
	
	/// <summary>
	/// Gets or sets the keyboard shortcut.
	/// </summary>
	/// <value>
	/// The keyboard shortcut.
	/// </value>
	public KeyCode keyboardShortcut 
	{
		get
		{
			return m_keyboardShortcut;
		}
		set
		{
			m_keyboardShortcut = value;
		}
	}
	
	public SoundEffect selectActiveSFX
	{
		get
		{
			return m_selectActiveSFX;
		}
		set
		{
			m_selectActiveSFX = value;
		}
	}
	
	public SoundEffect selectInactiveSFX
	{
		get
		{
			return m_selectInactiveSFX;
		}
		set
		{
			m_selectInactiveSFX = value;
		}
	}
	
	/// <summary>
	/// Gets or sets the offset of the text to the centre of the button.
	/// </summary>
	/// <value>
	/// The text offset.
	/// </value>
	public IntVector2 textOffset 
	{ 
		get 
		{
			return m_textOffset;
		}
		set
		{
			m_textOffset = value;
		}
	}
	
	/// <summary>
	/// Gets or sets the colour of the disabled text. If the disabled texture
	/// was null then this colour will be used.
	/// </summary>
	/// <value>
	/// The color of the disabled text.
	/// </value>
	public Color disabledTextColour
	{
		get
		{
			return m_disabledTextColour;
		} 
		set
		{
			m_disabledTextColour = value;
		}
	}
	
	/// <summary>
	/// Gets or sets whether this button is currently active, but it really
	/// just masks the player interaction for some menu types.
	/// </summary>
	/// <value>
	/// True if active, false if disabled.
	/// </value>
	public bool active
	{
		get
		{
			return m_active;
		}
		set
		{
			this.m_active = value;
		}
	}
	
	[XmlIgnore]
	public override bool selected 
	{ 
		get 
		{
			return m_selected;
		}
		set
		{
			m_selected = value;
		}
	}
	
	public override bool selectable 
	{ 
		get 
		{
			return true;
		}
	}
	
	/// <summary>
	/// Instantiate this texture button.
	/// </summary>
	protected override void Instantiate()
	{
		// Instantiate the label component.
		base.Instantiate();
		
		// Backup texture references.
		this.m_textureActive = (m_activeTexture.resource != null) ? (m_activeTexture.resource.texture) : (null);
		this.m_textureDisabled = (m_disabledTexture.resource != null) ? (m_disabledTexture.resource.texture) : (null);
		this.m_textureHighlight = (m_highlightTexture.resource != null) ? (m_highlightTexture.resource.texture) : (null);
		
		// Choose the most appropriate rectangle for this button.
		pick_rect();
		
		// Create the texture materials.
		if(m_textureActive != null)
		{
			this.m_activeMaterial = 
				MaterialLibrary.Instance.GetMaterial(
					MaterialName.TEXTURED_NO_BLEND, 
					this.m_textureActive);
		}

		if(this.m_textureDisabled != null)
		{
			this.m_disabledMaterial = 
				MaterialLibrary.Instance.GetMaterial(
					MaterialName.TEXTURED_NO_BLEND,
					m_textureDisabled);
		}

		if(this.m_textureHighlight != null)
		{
			this.m_highlightMaterial = 
				MaterialLibrary.Instance.GetMaterial(
					MaterialName.TEXTURED_NO_BLEND, 
					m_textureHighlight);
		}
		
		// The vertex buffer is sized from GetRect once, here, so later changes to position or
		// anchor do not move the drawn quad unless the button is instantiated again.
		m_vertexBuffer = new RectVertexBuffer(GetRect());
	}
	
	/// <summary>
	/// Materials are released with the same texture they were obtained with, so the texture
	/// references are cleared only after the releases.
	/// </summary>
	protected override void Retire()
	{
		if(m_vertexBuffer != null)
		{
			m_vertexBuffer.Dispose();
		}
		m_vertexBuffer = null;
		
		// Destroy the texture materials.
		if(this.m_highlightMaterial != null)
		{
			MaterialLibrary.Instance.ReleaseMaterial(
				MaterialName.TEXTURED_NO_BLEND, 
				this.m_textureHighlight);
		}

		if(this.m_disabledMaterial != null)
		{
			MaterialLibrary.Instance.ReleaseMaterial(
				MaterialName.TEXTURED_NO_BLEND,
				m_textureDisabled);
		}

		if(this.m_activeMaterial != null)
		{
			MaterialLibrary.Instance.ReleaseMaterial(
				MaterialName.TEXTURED_NO_BLEND,
				m_textureActive);
		}
		
		// Remove the texture references.
		this.m_textureHighlight = null;
		this.m_textureDisabled = null;
		this.m_textureActive = null;
		
		// Sweep the label component.
		base.Retire();
	}
	
	public override void ForEachResourceBinding (Resource.BindingAction action)
	{
		base.ForEachResourceBinding (action);
		action(m_activeTexture);
		action(m_disabledTexture);
		action(m_highlightTexture);
	}
	
	protected override void OnUpdate()
	{
	    if (frozen)
	    {
	        return;
	    }

		// Check buttons that can't accept clicks right now.
		if(type == GUIButtonType.RELEASE && active == false)
		{
			return;
		}

		// The state is captured before this frame's press so that a press and release landing in
		// the same frame do not count as a click.
		bool prevSelected = selected;
		
		// Mouse Input.
		if(Input.GetMouseButtonDown(0))
		{
			if(mouse_within_button())
			{
				selected = true;
			}
			else
			{
				selected = false;
			}
		}
		// A click needs both press and release inside the button, and the release must follow a
		// press that selected it; releasing anywhere always clears the selection.
		if(Input.GetMouseButtonUp(0))
		{
			// On press and release, carry out the logic.
			if(prevSelected && mouse_within_button())
			{
				Select();
			}
			
			// Clear the selection anyway.
			selected = false;
		}
		
		// Keyboard Input check.
		if(Input.GetKeyDown(keyboardShortcut))
		{
			Select();
		}
	}
	
	/// <summary>
	/// Renders the texture button. Will use a highlighted version or selected
	/// version of the texture if available.
	/// </summary>
	protected override void DoRender(ref float zValue) 
	{		
		// Get the rectangle.
		Rect rect = GetRect();

		// Obtain the basic material for the gui entity.
		Material material = get_base_material();

		GL.PushMatrix(ref GL.screenPixelMatrix);
		
		// Cache the current matrix.
		Matrix4 transform = GL.current;

		
		// Render the gui button base.
		if(material != null)
		{
			m_vertexBuffer.Draw(material, zValue, ref transform);
		}
		
		// Check if we are in a selected state.
		if(selected == true && 
		   (active == true || type == GUIButtonType.TOGGLE))
		{		
			if(m_textureHighlight != null)
			{
				m_vertexBuffer.Draw(m_highlightMaterial, zValue - SELECTED_Z_OFFSET, ref transform);
			}
		}
		
		// End PSM openGl.
		GL.PopMatrix();
		
		// Update the position for the text of the label.
		Vector2 oldPos = this.position;
		GUIAnchor oldAnchor = this.anchor;

		// The button borrows the label's position and anchor to centre its text on the button
		// rect, and they are put back after drawing, so any early return between here and the
		// restore would leave the label moved and anchored to the middle.
		this.scaledPosition = 
			new Vector2(rect.x + rect.width * 0.5f + textOffset.x, // Title text centres from the middle of the button texture.
			            rect.y + rect.height * 0.5f + textOffset.y); 
		
		this.anchor = GUIAnchor.MIDDLE_CENTRE;
		
		// Draw label (if any).
		if(type == GUIButtonType.TOGGLE || active)
		{
			// Text sits two depth units in front of the base, so it also stays over the highlight.
			LabelRender(colour, zValue - TEXT_Z_OFFSET);
		} 
		else if(type != GUIButtonType.DISPLAY_ONLY)
		{
			LabelRender(disabledTextColour, zValue - TEXT_Z_OFFSET);
		}
	
		// Restore the gui component position.
		this.anchor = oldAnchor;
		// Only the unscaled position is restored; writing it directly avoids another scale and
		// unscale round trip on the saved value.
		this.position = oldPos;
	}
	
	/// <summary>
	/// Gets the rect for the button component. Overriden from the label
	/// since the button does not have a text component in it usually.
	/// </summary>
	public override Rect GetRect() 
	{ 
		Vector2 pos = GetDrawPosition(m_dimensions.x, m_dimensions.y);
		return new Rect(pos.x, pos.y, m_dimensions.x, m_dimensions.y);
	}
	
	/// <summary>
	/// Associates a method to handle logic for the given GUIButtonLogic. If the
	/// given logic already exists in the association it will be overwritten.
	/// </summary>
	/// <param name='logic'>
	/// The GUIButtonLogic representing the logic to handle.
	/// </param>
	/// <param name='handler'>
	/// Target ButtonHandler that will be passed the component and logic param
	/// of the GUI component invoking the logic.
	/// </param>
	public static void RegisterHandler(GUIButtonLogic logic, ButtonHandler handler)
	{
		// The table is static and shared by all buttons, so one registration serves every button
		// with that logic, and registering again replaces the handler.
		s_actions[logic] = handler;
	}
	
	/// <summary>
	/// Removes the handler for the given GUIButtonLogic.
	/// </summary>
	/// <param name='logic'>
	/// The GUIButtonLogic representing the logic to remove.
	/// </param>
	public static void RemoveHandler(GUIButtonLogic logic)
	{
		if(s_actions.ContainsKey(logic))
		{
			s_actions.Remove(logic);
		}
	}
	
	/// <summary>
	/// Gets the handler for the given GUIButtonLogic.
	/// </summary>
	/// <returns>
	/// Null if the logic has no registered handler.
	/// </returns>
	/// <param name='logic'>
	/// The GUIButtonLogic representing the logic to query.
	/// </param>
	public static ButtonHandler GetHandler(GUIButtonLogic logic)
	{
		ButtonHandler handler = null;
		
		if(s_actions.ContainsKey(logic))
		{
			handler = s_actions[logic];
		}
		
		return handler;
	}
	
	/// <summary>
	/// Obtain the pointer to the base material in relation to whether we are
	/// enabled or not. Does not take selected state into account.
	/// </summary>
	/// <returns>
	/// The base material.
	/// </returns>
	private Material get_base_material()
	{
		Material material;
		
		// An inactive button with no disabled texture gets a null material, and no base is drawn.
		if(active)
		{
			material = m_activeMaterial;
		} 
		else 
		{
			material = m_disabledMaterial;
		}
		
		return material;
	}
	
	/// <summary>
	/// Method to simulate that this button has been selected.
	/// </summary>
	public void Select()
	{
		// Do the audio thing.
		if(active)
		{
			SFX.PlayEffect(selectActiveSFX);
		}
		else
		{
			SFX.PlayEffect(selectInactiveSFX);
		}
		
		// A toggle flips before the release check, so its handler sees the new state; a toggle
		// always reaches its handler, whichever way it flipped.
		if(type == GUIButtonType.TOGGLE)
		{
			active = !active;  
		}
		
		// A release button that is inactive plays its sound but never runs its handler.
		if(type == GUIButtonType.RELEASE && active == false)
		{
			return;
		}
		
		// Find the function to run for this button press.
		if(s_actions.ContainsKey(logic))
		{
			// A logic with no registered handler is silently ignored.
			s_actions[logic](this, logicParam);
		}
	}
	
	/// <summary>
	/// Manually fires the handler to simulate the button being activated outside
	/// of the GUI object. Currently used for the simulation engine.
	/// </summary>
	/// <param name='component'>
	/// The component that has 'pushed' the button.
	/// </param>
	/// <param name='logic'>
	/// The button handler logic.
	/// </param>
	/// <param name='logicParam'>
	/// The logic parameter.
	/// </param>
	public static void FireHandler(GUIComponent component, GUIButtonLogic logic, string logicParam)
	{
		// Find the function to run for this button press.
		if(s_actions.ContainsKey(logic))
		{
			s_actions[logic](component, logicParam);
		}
	}
	
	/// <summary>
	/// Pick the rectangle to use for mouse boundary tests.
	/// </summary>
	private void pick_rect()
	{
		// Size comes from the first texture present, in the order active, disabled, highlight;
		// with no textures it falls back to the label text size, which needs a font line already
		// built by base.Instantiate.
		if(m_textureActive != null)
		{
			m_dimensions = new IntVector2(m_textureActive.width, m_textureActive.height);
		} 
		else if(m_textureDisabled != null)
		{
			m_dimensions = new IntVector2(m_textureDisabled.width, m_textureDisabled.height);
		} else if(m_textureHighlight != null)
		{
			m_dimensions = new IntVector2(m_textureHighlight.width, m_textureHighlight.height);
		}
		else
		{
			// Backup - get the default dimensions.
			Rect rect = base.GetRect();
			m_dimensions = new IntVector2((int) rect.width, (int) rect.height);
		}
	}
	
	/// <summary>
	/// Determines if the mouse is within the area of the texture button.
	/// </summary>
	private bool mouse_within_button()
	{
		bool retCode;
		Vector3 mousePoint;
		mousePoint.x = Input.lastKnownMousePosition.x;
		// The mouse y is flipped against the screen height to match the top-down space of GetRect;
		// for example y 100 on a 544 high screen tests as 444.
		mousePoint.y = Screen.height - Input.lastKnownMousePosition.y;
		mousePoint.z = 0.0f;
		if(GetRect().Contains(mousePoint))
		{ 
			retCode = true;
		} 
		else 
		{
			retCode = false;
		}
		
		return retCode;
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

        activeTexture = reader.ParseCustom<GenericResourceBinding<TextureResource>>("activeTexture");
        disabledTexture = reader.ParseCustom<GenericResourceBinding<TextureResource>>("disabledTexture");
        highlightTexture = reader.ParseCustom<GenericResourceBinding<TextureResource>>("highlightTexture");
        type = reader.ParseEnum<GUIButtonType>("type");
        logic = reader.ParseEnum<GUIButtonLogic>("logic");
        logicParam = reader.ParseString("logicParam");
        keyboardShortcut = reader.ParseEnum<KeyCode>("keyboardShortcut");
        selectActiveSFX = reader.ParseEnum<SoundEffect>("selectActiveSFX");
        selectInactiveSFX = reader.ParseEnum<SoundEffect>("selectInactiveSFX");
        textOffset = reader.ParseIGameXml<IntVector2>("textOffset");
        disabledTextColour = reader.ParseIGameXml<Color>("disabledTextColour");
        // Fields are read in order after the label's fields; active is read last and overrides the
        // default of true.
        active = reader.ParseBoolean("active");
    }

}
