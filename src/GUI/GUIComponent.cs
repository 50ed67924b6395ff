using System;
using UnityShim;
using System.Xml.Serialization;

/// <summary>
/// An individual component of a graphical user interface.
/// </summary>
[Serializable]
public abstract class GUIComponent : Resource, IGameXml 
{
	/// <summary>
	/// Local sub-class to handle render events.
	/// </summary>
	public class RenderEventArgs : EventArgs
	{
		public float zValue;
		
		public RenderEventArgs(float zValue)
		{
			this.zValue = zValue;
		}
	}
	
	/// <summary>
	/// Invoked before the GUI component is rendered.
	/// </summary>
	public event EventHandler<RenderEventArgs> OnPreRender;
	
	/// <summary>
	/// Invoked after the GUI component is rendered.
	/// </summary>
	public event EventHandler<RenderEventArgs> OnPostRender;
	
	// Gui component fields.
	private Vector2 m_position;
	private GUIAnchor m_anchor;
	private bool m_enabled = true;
	[XmlIgnore]
	private bool m_frozen = false;
	
	/// <summary>
	/// Access to the 'Vector2' screen position.
	/// </summary>
	public Vector2 position 
	{ 
		get 
		{ 
			return this.m_position;
		}
		set
		{
			this.m_position = value;
		}
	}
	
	/// <summary>
	/// Access to the 'Vector2' screen position, scaled to the display.
	/// </summary>
	[XmlIgnore]
	public Vector2 scaledPosition
	{
		get
		{
			Vector2 vec = m_position;
			TheScaler.Instance.ScaleCoord(ref vec);
			return vec;
		}
		set
		{
			// The stored position is always unscaled, so scaledPosition read back after this
			// setter goes through ScaleCoord again and need not match the value set bit for bit.
			m_position = value;
			TheScaler.Instance.UnScaleCoord(ref m_position);
		}
	}
	
	/// <summary>
	/// Access to the anchor type of the GUI component.
	/// </summary>
	public GUIAnchor anchor 
	{ 
		get 
		{ 
			return this.m_anchor;
		}
		set
		{
			this.m_anchor = value;
		}
	}
	
	/// <summary>
	/// Readonly access to whether the GUIComponent can be selected or not.
	/// </summary>
	public virtual bool selectable 
	{ 
		get 
		{ 
			return false;
		}
	}
	
	/// <summary>
	/// Readonly access to the 'selected' state of the GUIComponent.
	/// 
	/// The default behaviour is throw an exception since the default
	/// behaviour is to treat this component as non-selectable.
	/// </summary>
	[XmlIgnore]
	public virtual bool selected 
	{ 
		get 
		{ 
			return false;
		}
		set
		{
			// Selectable subclasses override this; setting selection on a base component always
			// throws.
			throw new System.NotSupportedException("Attempt to set selection on a non selectable object");
		}
	}
	
	/// <summary>
	/// Whether or not this gui component is frozen.
	/// </summary>
	public virtual bool frozen
	{
		get
		{
			return m_frozen;
		}
		set
		{
			m_frozen = value;
		}
	}
	
	/// <summary>
	/// Gets or sets whether this component is currently responding to
	/// events.
	/// </summary>
	/// <value>
	/// Whether the component is enabled.
	/// </value>
	[XmlIgnore]
	public bool enabled
	{
		get
		{
			return m_enabled;
		}
		set
		{
			m_enabled = value;
		}
	}
	
	/// <summary>
	/// Prototype for a method that is periodically called from the GUI
	/// manager.
	/// </summary>
	public void Update()
	{
		if(enabled)
		{
			OnUpdate();
		}
		return;
	}

	/// <summary>
	/// Specifics on on object update.
	/// </summary>
	protected virtual void OnUpdate()
	{
		return;
	}

	/// <summary>
	/// Handles the gui component 'pushed' upwards to top most.
	/// </summary>
	public virtual void OnTopMost()
	{
		// Noop intentionally.
		return;
	}
	
	/// <summary>
	/// Resets the gui component. 
	/// </summary>
	public virtual void OnReset()
	{
		return;
	}
	
	/// <summary>
	/// Internal method to invoke the pushed event on the GUI component.
	/// </summary>
	internal void pushed()
	{
		// Call the interior event to signal the push. Cannot use reflection.
		OnPush();
	}
	
	/// <summary>
	/// Invokes the push event on the GUI component.
	/// 
	/// NOTE: Currently noop.
	/// </summary>
	protected virtual void OnPush()
	{
		// Noop intentionally.
		return;
	}
	
	/// <summary>
	/// Internal method to invoke the popped event on the GUI component.
	/// </summary>
	internal void popped()
	{
		// Call the interior event to signal the pop. Cannot use reflection.
		OnPop();
	}
	
	/// <summary>
	/// Invokes the pop event on the GUI component.
	/// 
	/// NOTE: Currently noop.
	/// </summary>
	protected virtual void OnPop()
	{
		// Noop indentionally.
		return;
	}
	
	/// <summary>
	/// Render the gui component to the internal screen estate.
	/// </summary>
	public void Render(ref float zValue)
	{
		// A disabled component skips its pre-render and post-render events as well as drawing and
		// updating.
		if(enabled)
		{
			DoPreRender(ref zValue);			
			DoRender(ref zValue);
			// Post-render receives the depth after DoRender has had the chance to change it
			// through the reference.
			DoPostRender(zValue);
		}
	}
	
	/// <summary>
	/// Carry out pre render events for the GUIComponent.
	/// </summary>
	protected virtual void DoPreRender(ref float zValue)
	{
		// Fire the event with none null listeners.
		if(OnPreRender != null)
		{
			OnPreRender(this, new RenderEventArgs(zValue));
		}
	}
	
	/// <summary>
	/// Carry out post render events for the GUIComponent.
	/// </summary>
	protected virtual void DoPostRender(float zValue)
	{
		// Fire the event with none null listeners.
		if(OnPostRender != null)
		{
			OnPostRender(this, new RenderEventArgs(zValue));
		}
	}
	
	/// <summary>
	/// Carry out the actual rendering of the GUIComponent.
	/// 
	/// Derived classes must implement this method to perform the actually
	/// rendering of the GUIComponent.
	/// </summary>
	protected abstract void DoRender(ref float zValue);
	
	/// <summary>
	/// Gets the rectangle area of the region to render the gui component in.
	/// </summary>
	public abstract Rect GetRect();
	
	/// <summary>
	/// Gets the the coordinate that the component should draw from after taking 
	/// the anchor into account based on the supplied dimensions. The return
	/// value is centered around the anchor.
	/// </summary>
	/// <returns>
	/// The draw position.
	/// </returns>
	/// <param name='width'>
	/// The width of the thing.
	/// </param>
	/// <param name='height'>
	/// The height of the thing.
	/// </param>
	public virtual Vector2 GetDrawPosition(float width, float height)
	{
		// An anchor value outside the nine cases falls through and returns the origin.
		Vector2 retVal = new Vector2();
		
		switch(anchor)
		{                
		case GUIAnchor.TOP_LEFT:
		{
			retVal = scaledPosition;
			break;
		}     
		case GUIAnchor.TOP_CENTRE:
		{
			// The component's position is the anchor point, and the result is the top-left corner;
			// for example, TOP_CENTRE at x 400 with width 100 draws from x 350.
			retVal.x = scaledPosition.x - width * 0.5f;
			retVal.y = scaledPosition.y;
			break;
		}
		case GUIAnchor.TOP_RIGHT:
		{
			retVal.x = scaledPosition.x - width;
			retVal.y = scaledPosition.y;
			break;
		}
		case GUIAnchor.MIDDLE_LEFT:
		{
			retVal.x = scaledPosition.x;
			retVal.y = scaledPosition.y - height * 0.5f;
			break;
		}      
		case GUIAnchor.MIDDLE_CENTRE:
		{
			retVal.x = scaledPosition.x - width * 0.5f;
			retVal.y = scaledPosition.y - height * 0.5f;
			break;
		} 
		case GUIAnchor.MIDDLE_RIGHT:
		{
			retVal.x = scaledPosition.x - width;
			retVal.y = scaledPosition.y - height * 0.5f;
			break;
		}
		case GUIAnchor.BOTTOM_LEFT:
		{
			retVal.x = scaledPosition.x;
			retVal.y = scaledPosition.y - height;
			break;
		}
		case GUIAnchor.BOTTOM_CENTRE:
		{
			retVal.x = scaledPosition.x - width * 0.5f;
			retVal.y = scaledPosition.y - height;
			break;
		}
		case GUIAnchor.BOTTOM_RIGHT:
		{
			retVal.x = scaledPosition.x - width;
			retVal.y = scaledPosition.y - height;
			break;
		}
		}
		
		return retVal;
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

        position = reader.ParseIGameXml<Vector2>("position");
        anchor = reader.ParseEnum<GUIAnchor>("anchor");
        // Frozen is read from XML, unlike enabled, which is never serialized and always starts
        // true.
        frozen = reader.ParseBoolean("frozen");
    }

}
