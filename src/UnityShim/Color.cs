using System;
using Sce.PlayStation.Core;

namespace UnityShim
{
/// <summary>
/// Color class
/// </summary>
[Serializable()]
public class Color : IGameXml
{
    #region Private Fields
	/// <summary>
	/// All four channels live here, zero unless set. floatArray hands out this same array, so
	/// writes through it change the colour. The static readonly colours fix only the reference, so
	/// setting white.red alters it for every user; asVector returns a separate copy.
	/// </summary>
	private float[] m_array = new float[4];
	
	#endregion
    #region Static Fields
	/// <summary>
	/// Get the color white
	/// </summary>
    public static readonly Color white = new Color(1.0f, 1.0f, 1.0f, 1.0f);
	/// <summary>
	/// Get the color black
	/// </summary>
    public static readonly Color black = new Color(0.0f, 0.0f, 0.0f, 1.0f);
    /// <summary>
    /// Get the color grey
    /// </summary>
    public static readonly Color grey = new Color(0.5f, 0.5f, 0.5f, 1.0f);
    /// <summary>
    /// Get the color darkGrey
    /// </summary>
    public static readonly Color darkGrey = new Color(0.25f, 0.25f, 0.25f, 1.0f);
	/// <summary>
	/// Get the color lightGrey
	/// </summary>
	public static readonly Color lightGrey = new Color(0.75f, 0.75f, 0.75f, 1.0f);
    
    #endregion
    #region Public Interface
	/// <summary>
	/// Returns the array containing this color
	/// </summary>
	/// <value>
	/// The float array.
	/// </value>
	public float[] floatArray
	{ get { return m_array; } }
	
	/// <summary>
	/// Gets this color as a <see cref="Sce.PlayStation.Core.Vector4"/>
	/// </summary>
	/// <value>
	/// As vector.
	/// </value>
    public Vector4 asVector
    { get { return new Vector4(m_array[0], m_array[1], m_array[2], m_array[3]); } }
	
	/// <summary>
	/// Gets or sets the red component
	/// </summary>
	/// <value>
	/// The red.
	/// </value>
	public float red
	{
		get { return m_array[0];}
		set { m_array[0] = value; }
	}
	
	/// <summary>
	/// Gets or sets the green component
	/// </summary>
	/// <value>
	/// The green.
	/// </value>
	public float green
	{
		get { return m_array[1];}
		set { m_array[1] = value; }
	}
	
	/// <summary>
	/// Gets or sets the blue component
	/// </summary>
	/// <value>
	/// The blue.
	/// </value>
	public float blue
	{
		get { return m_array[2];}
		set { m_array[2] = value; }
	}
	
	/// <summary>
	/// Gets or sets the alpha component
	/// </summary>
	/// <value>
	/// The alpha.
	/// </value>
	public float alpha
	{
		get { return m_array[3];}
		set { m_array[3] = value; }
	}
	
    #endregion
	
	/// <summary>
	/// Initializes a new instance of the <see cref="Color"/> class with defaults all initialised to zero
	/// </summary>
	public Color() 
	{
	
  	}
	
	/// <summary>
	/// Initializes a new instance of the <see cref="Color"/> class with the given arguments
	/// </summary>
	/// <param name='r'>Red</param>
	/// <param name='g'>Green</param>
	/// <param name='b'>Blue</param>
	/// <param name='a'>Alpha</param>
	public Color(float r, float g, float b, float a)
	{
		// Values are stored as given, with no clamping to 0–1.
		red = r;
		green = g;
		blue = b;
		alpha = a;
	}
	
	#region Boiler plate
	
	/// <summary>
	///  Indicates whether the current <see cref="Color"/> is equal to another object
	/// </summary>
	/// <param name='obj'>
	/// The object against which we are testing
	/// </param>
	/// <returns>
	/// true if the that other object is equal
	/// </returns>
	public override bool Equals (object obj)
	{
        // Reference equality
		Color c = obj as Color;
		// Channels compare within Mathf.epsilon (0.001), so colours differing by 0.0005 are Equal.
		if (c == null)
            return false;
        else if (obj == this) // short circuit
            return true;
		
        // Value equalities
        if (!Mathf.Approximately(this.red, c.red) 
            || !Mathf.Approximately(this.green, c.green)
            || !Mathf.Approximately(this.blue, c.blue)
            || !Mathf.Approximately(this.alpha, c.alpha))
            return false;
        
        // If we've gotten here then equalities are equal
		return true;
	}
	
	/// <summary>
	/// Describes this object as a string
	/// </summary>
	public override string ToString ()
	{
		// Only arguments 1 to 4 appear, each scaled by 255.5 and truncated: 1.0 shows as 255 and
		// 0.5 as 127.
		return string.Format ("[Color: red={1}, green={2}, blue={3}, alpha={4}]", floatArray, (int)(red * 255.5f), (int)(green * 255.5f), (int)(blue * 255.5f), (int)(alpha * 255.5f));
	}
	
	/// <summary>
	/// Serves as a hash function for a <see cref="UnityShim.Color"/> object.
	/// </summary>
	/// <returns>
	/// A hash code for this instance that is suitable for use in hashing algorithms and data structures such as a hash table.
	/// </returns>
	public override int GetHashCode ()
	{
		// XOR of channel hashes, so swapping two channel values, e.g. red 1 green 0 against red 0
		// green 1, gives the same hash.
		return this.red.GetHashCode() ^ this.green.GetHashCode() ^ this.blue.GetHashCode() ^ this.alpha.GetHashCode();
	}

	#endregion
	#region Interfaces
    /// <summary>
    /// Raises an error if this object could not be initialized from xml
    /// </summary>
    /// <param name="reader">reader</param>
    public virtual void ReadXML(GameXmlReader reader)
	{
		// Reads four values from the keys red, green, blue and alpha, which must match the names
		// used when the colour is written.
		red = reader.ParseSingle("red");
		green = reader.ParseSingle("green");
		blue = reader.ParseSingle("blue");
		alpha = reader.ParseSingle("alpha");
	}
	#endregion
}

}
