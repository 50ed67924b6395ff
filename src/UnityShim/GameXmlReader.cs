using System;
using System.IO;
using System.Collections.Generic;
using System.Collections;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Reflection;

/// <summary>
/// Deserializer common interface
/// </summary>
public interface IGameXml
{
	void ReadXML( GameXmlReader reader );
}

/// <summary>
/// Specialized XmlReader for use with games.
/// <remarks>
/// <para>
/// Derrived types will require types to be regitsered. See RegisterDerrivedType.
/// </para>
/// </remarks>
/// </summary>
public class GameXmlReader : IDisposable
{
	/// <summary> dictionary of all derrived types </summary>
	static Dictionary< string, Type > ms_derrivedTypes = new Dictionary< string, Type >();
	/// <summary> dictionary of all class aliases </summary>
	static Dictionary< string, string > ms_aliasedClasses = new Dictionary< string, string >();

	/// <summary> dictionary of handlers by type </summary>
	Dictionary< Type, Handler > m_handlerDictionary = new Dictionary< Type, Handler >();

	/// <summary> wrapped XmlReader </summary>
	private XmlReader m_xmlReader;
	/// <summary> wrapped XmlReader. Do not read from it, you will break the GameXmlReader invariants</summary>
	public XmlReader reader { get{ return m_xmlReader; } }

	/// <summary> all basic system types </summary>
	static Type[] m_systemTypes = { 
		typeof( Boolean ), 
		typeof( Byte ),
		typeof( Char ),
		typeof( DateTime ),
		typeof( Decimal ),
		typeof( Double ),
		typeof( Int16 ),
		typeof( Int32 ),
		typeof( Int64 ),
		typeof( SByte ),
		typeof( Single ),
		typeof( String ),
		typeof( UInt16 ),
		typeof( UInt32 ),
		typeof( UInt64 )
	};

	/// <summary>
	/// Private contructor, used by the static deserializers
	/// </summary>
	/// <param name="xmlReader">The xml reader.</param>
	private GameXmlReader( XmlReader xmlReader )
	{
		m_xmlReader = xmlReader;
	}
	
	/// <summary>
	/// Register a type to be derrived. 
	/// </summary>
	/// <param name="type">The type.</param>
	public static void RegisterDerrivedType( Type type )
	{
		// Types are keyed by short name only, so two registered types with the same name in
		// different namespaces collide and throw.
		if( false == ms_derrivedTypes.ContainsKey( type.Name ) )
		{
			ms_derrivedTypes.Add( type.Name, type );
		}
		else
		{
			throw new InvalidOperationException( "Duplicate derrived type in GameXmlReader dictionary" );
		}
	}
	
	/// <summary>
	/// Registers the type of the class alias.
	/// </summary>
	/// <param name="className">Name of the class to be serialized.</param>
	/// <param name="xmlName">Name of the XML node to be produced</param>
	public static void RegisterClassAlias( string className, string xmlName )
	{
		// Dictionary.Add throws ArgumentException if the same class name is aliased twice.
		ms_aliasedClasses.Add( className, xmlName );
	}

	/// <summary>
	/// Deserializes an object from the given file.
	/// </summary>
	/// <param name="filename">The filename.</param>
	/// <returns>The deserialized object</returns>
	public static T DeSerialize< T >( string filename ) where T : IGameXml
	{
		// Disposing closes the file, also when parsing throws.
		using( GameXmlReader reader = new GameXmlReader( XmlReader.Create( filename ) ) )
		{
			// The root element name is the type name after aliasing, for example a class Settings
			// registered with alias "Config" is read from a <Config> root.
			return reader.ParseIGameXml< T >( typeof( T ).Name );
		}
	}

	/// <summary>
	/// Deserializes an object from the given reader.
	/// </summary>
	/// <param name="reader">The reader.</param>
	/// <returns>The deserialized object</returns>
	public static T DeSerialize< T >( XmlReader reader ) where T : IGameXml
	{
		GameXmlReader xmlReader = new GameXmlReader( reader );
		return xmlReader.ParseIGameXml< T >( typeof( T ).Name );
	}
	
	/// <summary>
	/// Releases all resource used by the <see cref="GameXmlReader"/> object.
	/// </summary>
	/// <remarks>Call <see cref="Dispose()"/> when you are finished using the <see cref="GameXmlReader"/>. The
	/// <see cref="Dispose()"/> method leaves the <see cref="GameXmlReader"/> in an unusable state. After
	/// calling <see cref="Dispose()"/>, you must release all references to the <see cref="GameXmlReader"/> so
	/// the garbage collector can reclaim the memory that the <see cref="GameXmlReader"/> was occupying.</remarks>
	public void Dispose()
	{
		Dispose( true );
		GC.SuppressFinalize( this );
	}

	/// <summary> has Dispose been called? </summary>
	private bool m_disposed;

	/// <summary>
	/// Releases unmanaged and - optionally - managed resources
	/// </summary>
	/// <param name="disposing">
	/// <c>true</c> to release both managed and unmanaged resources; <c>false</c>
	/// to releases only unmanaged resources.
	/// </param>
	private void Dispose( bool disposing )
	{
		if( !m_disposed )
		{
			if( disposing )
			{
				// Managed state is dropped only on an explicit Dispose; the wrapped reader is
				// closed in both paths.
				m_handlerDictionary = null;
			}
			if( null != m_xmlReader )
			{
				m_xmlReader.Close();
				m_xmlReader = null;
			}
			m_disposed = true;
		}
	}

	#region serialize by type methods

	/// <summary>
	/// Reads an enum starting at the given element name. 
	/// </summary>
	/// <param name="elementName">Name of the element.</param>
	/// <returns>The enum</returns>
	public TEnum ParseEnum< TEnum >( string elementName ) where TEnum : struct, IConvertible, IComparable, IFormattable
	{
		return (TEnum)Enum.Parse( typeof(TEnum), read_value( elementName ) );
	}
	
	/// <summary>
	/// Reads a class that implements the IXmlSerializable interface from the current xml stream
	/// </summary>
	/// <typeparam name="T">The type to read</typeparam>
	/// <param name="elementName">Name of the element.</param>
	/// <returns>Instance of type T</returns>
	public T ParseCustom< T >( string elementName ) where T : IXmlSerializable, new()
	{
		// For a reference type default(T) is null, so a new instance is made; for a value type
		// default(T) is already a usable value.
		T val = ( null == default(T) ? new T() : default(T) );
		if( test_element( elementName ) )
		{
			val.ReadXml( m_xmlReader );
		}
		else
		{
			// Unlike ParseIGameXml, a missing element here is an error rather than a default
			// value.
			throw new XmlException( String.Format( "Unexpected tag {0} found, when expecting {1}", m_xmlReader.Name, elementName ) );
		}
		return val;
	}
	
	/// <summary>
	/// Reads a collection from the given element name. 
	/// </summary>
	/// <param name="elementName">Name of the element.</param>
	/// <returns>The collection</returns>
	public T ParseCollection< T >( string elementName )
	{
		throw new NotImplementedException( "ParseCollection" );
	}
	
	/// <summary>
	/// Reads a type implementing IGameXml. It handles all outside the general ParseIGameXml specialization
	/// </summary>
	/// <param name="elementName">Name of the element.</param>
	/// <param name="consumeBeginning">If <code>true</code> we will consume the starting element</param>
	/// <returns>Instance of type T</returns>
	public T DoParseIGameXml< T >( string elementName, bool consumeBeginning ) where T: IGameXml
	{
		// The consumeBeginning argument is not used; the element is tested but not consumed before
		// ReadXML runs.
		T val = (T)Activator.CreateInstance( typeof( T ) );
		if( test_element( elementName ) )
		{
			val.ReadXML( this );
		}
		return val;
	}

	/// <summary>
	/// Reads a type implementing IGameXml. It handles all outside the general ParseIGameXml specialization
	/// </summary>
	/// <param name="elementName">Name of the element.</param>
	/// <returns>Instance of type T</returns>
	public T ParseIGameXml< T >( string elementName ) where T: IGameXml
	{
		elementName = get_alias( elementName );
		Type inst = typeof( T );
		if( test_element( elementName ) )
		{
			string type = m_xmlReader.GetAttribute( "xsi:type" );
			if( false == string.IsNullOrEmpty( type ) )
			{
				// An alias in the attribute is mapped back to its class name before lookup, so a
				// renamed class can be found under its registered name. An unregistered name throws
				// KeyNotFoundException from the dictionary.
				foreach( var pair in ms_aliasedClasses )
				{
					if( pair.Value == type )
					{
						type = pair.Key;
					}
				}
				inst = ms_derrivedTypes[ type ];			
			}
		}
		var val = (T)Activator.CreateInstance( inst );
		// The instance is created before the element is consumed, so an empty element still yields
		// a default-constructed object rather than null.
		if( read_element( elementName ) )
		{
			val.ReadXML( this );
			// ReadXML may leave the reader on the closing tag of its last child; moving to content
			// first keeps ReadEndElement aligned with this element's own end tag.
			if( XmlNodeType.EndElement == m_xmlReader.NodeType )
			{
				m_xmlReader.MoveToContent();					
			}
			m_xmlReader.ReadEndElement();
		}
		return val;
	}

	/// <summary>
	/// Reads a boolean starting at the given element name. 
	/// </summary>
	/// <param name="elementName">Name of the element.</param>
	/// <returns>The boolean</returns>
	public Boolean ParseBoolean( string elementName )
	{
		return Convert.ToBoolean( read_value( elementName ) );
	}
	
	/// <summary>
	/// Reads a byte starting at the given element name. 
	/// </summary>
	/// <param name="elementName">Name of the element.</param>
	/// <returns>The byte</returns>
	public Byte ParseByte( string elementName )
	{
		return Convert.ToByte( read_value( elementName ) );
	}
	
	/// <summary>
	/// Reads a char starting at the given element name. 
	/// </summary>
	/// <param name="elementName">Name of the element.</param>
	/// <returns>The char</returns>
	public Char ParseChar( string elementName )
	{
		return Convert.ToChar( read_value( elementName ) );
	}
	
	/// <summary>
	/// Reads a DateTime starting at the given element name. 
	/// </summary>
	/// <param name="elementName">Name of the element.</param>
	/// <returns>The DateTime</returns>
	public DateTime ParseDateTime( string elementName )
	{
		return Convert.ToDateTime( read_value( elementName ) );
	}
	
	/// <summary>
	/// Reads a decimal starting at the given element name. 
	/// </summary>
	/// <param name="elementName">Name of the element.</param>
	/// <returns>The decimal</returns>
	public Decimal ParseDecimal( string elementName )
	{
		return Convert.ToDecimal( read_value( elementName ) );
	}
	
	/// <summary>
	/// Reads a double starting at the given element name. 
	/// </summary>
	/// <param name="elementName">Name of the element.</param>
	/// <returns>The double</returns>
	public Double ParseDouble( string elementName )
	{
		return Convert.ToDouble( read_value( elementName ) );
	}
	
	/// <summary>
	/// Reads a short starting at the given element name. 
	/// </summary>
	/// <param name="elementName">Name of the element.</param>
	/// <returns>The short</returns>
	public Int16 ParseInt16( string elementName )
	{
		return Convert.ToInt16( read_value( elementName ) );
	}
	
	/// <summary>
	/// Reads a int starting at the given element name. 
	/// </summary>
	/// <param name="elementName">Name of the element.</param>
	/// <returns>The int</returns>
	public Int32 ParseInt32( string elementName )
	{
		return Convert.ToInt32( read_value( elementName ) );
	}
	
	/// <summary>
	/// Reads a long starting at the given element name. 
	/// </summary>
	/// <param name="elementName">Name of the element.</param>
	/// <returns>The long</returns>
	public Int64 ParseInt64( string elementName )
	{
		return Convert.ToInt64( read_value( elementName ) );
	}

	/// <summary>
	/// Reads a signed byte starting at the given element name. 
	/// </summary>
	/// <param name="elementName">Name of the element.</param>
	/// <returns>The signed byte</returns>
	public SByte ParseSByte( string elementName )
	{
		return Convert.ToSByte( read_value( elementName ) );
	}
	
	/// <summary>
	/// Reads a float starting at the given element name. 
	/// </summary>
	/// <param name="elementName">Name of the element.</param>
	/// <returns>The float</returns>
	public Single ParseSingle( string elementName )
	{
		return Convert.ToSingle( read_value( elementName ) );
	}
			
	/// <summary>
	/// Reads a string starting at the given element name. 
	/// </summary>
	/// <param name="elementName">Name of the element.</param>
	/// <returns>The string, will return an empty string if the element was empty</returns>
	public String ParseString( string elementName )
	{
		return Convert.ToString( read_value( elementName ) );
	}
	
	/// <summary>
	/// Reads a unsigned short starting at the given element name. 
	/// </summary>
	/// <param name="elementName">Name of the element.</param>
	/// <returns>The unsigned short</returns>
	public UInt16 ParseUInt16( string elementName )
	{
		return Convert.ToUInt16( read_value( elementName ) );
	}
	
	/// <summary>
	/// Reads a unsigned int starting at the given element name. 
	/// </summary>
	/// <param name="elementName">Name of the element.</param>
	/// <returns>The unsigned int</returns>
	public UInt32 ParseUInt32( string elementName )
	{
		return Convert.ToUInt32( read_value( elementName ) );
	}
	
	/// <summary>
	/// Reads a unsigned long starting at the given element name. 
	/// </summary>
	/// <param name="elementName">Name of the element.</param>
	/// <returns>The unsigned long</returns>
	public UInt64 ParseUInt64( string elementName )
	{
		return Convert.ToUInt64( read_value( elementName ) );
	}
	#endregion serialize by type methods



	#region utility methods

	/// <summary>
	/// Readies the next element in the stream. If the current XmlNode is an element matching the passed in Element name.
	/// its value will be valid.
	/// </summary>
	/// <param name="elementName">Name of the element.</param>
	/// <returns><code>true</code> if the element is not empty</returns>
	private bool read_element( string elementName )
	{
		if( XmlNodeType.EndElement == m_xmlReader.NodeType ) 
		{
			m_xmlReader.MoveToContent();
		}
		// IsEmptyElement must be read before ReadStartElement, because after that call the reader
		// has moved past the start tag and the flag no longer describes it.
		bool isEmpty = m_xmlReader.IsEmptyElement;
		if( null != elementName )
		{
			m_xmlReader.ReadStartElement( elementName );
		}
		else
		{
			m_xmlReader.ReadStartElement();
		}
		if( XmlNodeType.EndElement == m_xmlReader.NodeType )
		{
			m_xmlReader.MoveToContent();					
		}
		return !isEmpty;
	}
	
	/// <summary>
	/// Tests the current element against the given element name. If it matches it returns true otherwise false.
	/// Does NOT move content node.
	/// </summary>
	/// <param name="elementName">Name of the element to test</param>
	/// <returns><code>true</code> if the element matches</returns>
	private bool test_element( string elementName )
	{
		if( XmlNodeType.EndElement == m_xmlReader.NodeType )
		{
			m_xmlReader.MoveToContent();					
		}
		if( null != elementName )
		{
			return m_xmlReader.IsStartElement( elementName );
		}
		else
		{
			return m_xmlReader.IsStartElement();
		}
	}
	
	/// <summary>
	/// Readies the next element in the stream. If the current XmlNode is an element matching the passed in Element name.
	/// its value will be valid. If the element is empty an empty string will be returned
	/// </summary>
	/// <param name="elementName">Name of the element.</param>
	/// <returns>The value</returns>
	private string read_value( string elementName )
	{
		string val = null;
		if( XmlNodeType.Element != m_xmlReader.NodeType )
		{
			m_xmlReader.MoveToContent();					
		}
		// Captured before ReadStartElement for the same reason as in read_element; an empty
		// element such as <Name/> has no end tag to consume.
		bool isEmpty = m_xmlReader.IsEmptyElement;
		if( null != elementName )
		{
			m_xmlReader.ReadStartElement( elementName );
		}
		else
		{
			m_xmlReader.ReadStartElement();
		}
		if( isEmpty )
		{
			// Returning early skips ReadEndElement, which would otherwise fail because a
			// self-closing element has no separate end tag.
			return ""; 
		}
		m_xmlReader.MoveToContent();
		val = m_xmlReader.ReadContentAsString();
		m_xmlReader.ReadEndElement();
		return val;
	}

	private string get_alias( string className )
	{
		string alias = className; // so we can see in watch
		if( ms_aliasedClasses.ContainsKey( className ) )
		{
			alias = ms_aliasedClasses[ className ];
		}
		return alias;
	}

	#endregion utility methods



	#region parser generator methods

	public static void GenerateReaders( Type[] rootTypes, string outputFolder )
	{
		// Registered derived types are added as roots because they are reached only through
		// xsi:type at run time, not through any property type.
		var allRoots = new List< Type >( rootTypes );
		foreach( var derrivedType in ms_derrivedTypes.Values )
		{
			allRoots.Add( derrivedType );
		}
		var requiredTypes = new Dictionary< Type, Type >();
		foreach( var rootType in allRoots )
		{
			discover_required_types( rootType, requiredTypes );
		}
		var sortedTypes = new Dictionary< Assembly, List< Type > >();
		split_to_assemblies( sortedTypes, requiredTypes );
		// Types from assemblies whose path does not contain "beatslider" are removed from both
		// collections, so no reader is generated for them and generate_class treats them as
		// outside types when deciding override versus virtual.
		strip_non_beatslider_types( sortedTypes, requiredTypes );
		foreach( var assembly in sortedTypes.Keys )
		{
			var types = sortedTypes[ assembly ];
			// One file per assembly, named from the assembly and the first root type, for example
			// Game.SaveData.reader.cs; rootTypes must hold at least one element.
			using( TextWriter writer = new StreamWriter( Path.Combine( outputFolder, assembly.GetName().Name + "." + rootTypes[0].Name + ".reader.cs" ) ) )
			{
				writer.WriteLine( "using System;\r\n" );
				foreach( var p in types )
				{
					generate_class( p, writer, requiredTypes );
				}
			}
		}
	}

	#region generation methods

	// remove all types that do not come from the game's own assemblies
	private static void strip_non_beatslider_types( Dictionary< Assembly, List< Type > > typeDict, Dictionary< Type, Type > requiredTypes )
	{
		List< Assembly > removeAssemblies = new List< Assembly >();
		foreach( var key in typeDict.Keys )
		{
			if( !key.Location.ToLower().Contains( "beatslider" ) )
			{
				
				var types = typeDict[ key ];
				foreach( var type in types )
				{
					requiredTypes.Remove( type );
				}
				removeAssemblies.Add( key );
			}
		}
		foreach( var assem in removeAssemblies )
		{
			typeDict.Remove( assem );
		}
	}
	
	private static bool find_public_getter_setter( MemberInfo objMemberInfo, Object badAttr ) 
	{
		var ignoreAttr = badAttr as Type;
		if( MemberTypes.Property == objMemberInfo.MemberType )
		{
			var prop = objMemberInfo as PropertyInfo;
			if( prop.CanRead && prop.CanWrite && 
				!Attribute.IsDefined(prop, ignoreAttr) )
			{
				return true;
			}
		}
		return false;
	}

	// we need to find all the member types that are properties We then add thier types to our list of types to investigate, and parse.
	private static void discover_required_types( Type rootType, Dictionary< Type, Type > requiredTypes )
	{
		// Enums and IXmlSerializable types are not added, since they are read by ParseEnum and
		// ParseCustom instead of generated ReadXML code.
		if( null != rootType && false == requiredTypes.ContainsKey( rootType ) )
		{
			if( typeof( Enum ).IsAssignableFrom( rootType ) )
			{
				return;
			}
			else if( typeof( IXmlSerializable ).IsAssignableFrom( rootType ) )
			{
				return;
			}
			requiredTypes.Add( rootType, rootType );

			var members = rootType.FindMembers( MemberTypes.Property, 
			                                   BindingFlags.Public | BindingFlags.Instance, 
			                                   find_public_getter_setter, typeof( XmlIgnoreAttribute ) );
			foreach( var member in members )
			{
				var pInfo = member as PropertyInfo;
				discover_required_types( pInfo.PropertyType, requiredTypes ); 
				if( pInfo.PropertyType.IsGenericType )
				{
					var subTypes = pInfo.PropertyType.GetGenericArguments();
					foreach( Type subType in subTypes )
					{
						discover_required_types( subType, requiredTypes );
					}
				}
			}
			// Base types are walked so that a generated override can call base.ReadXML on a base
			// that also has a generated reader.
			discover_required_types( rootType.BaseType, requiredTypes );
		}
	}
	
	private static void split_to_assemblies( Dictionary< Assembly, List< Type > > typeDict, Dictionary< Type, Type > requiredTypes )
	{
		foreach( Type type in requiredTypes.Keys )
		{
			var assem = type.Assembly;
			if( false == typeDict.ContainsKey( assem ) )
			{
				typeDict.Add( assem, new List< Type >() ); 
			}
			typeDict[ assem ].Add( type );
		}
	}
	
	// generate class over-ride 
	private static void generate_class( Type generateType, TextWriter writer, Dictionary< Type, Type > allTypes )
	{
		if( !string.IsNullOrEmpty( generateType.Namespace ) )
		{
			writer.WriteLine( string.Format( "namespace {0}\r\n{{", generateType.Namespace ) );
		}
		writer.WriteLine( make_class_name( generateType, allTypes ) );
		writer.WriteLine( "{" );
		
		// Value types get neither keyword; a class whose base also has a generated reader
		// overrides it, otherwise it declares the first virtual ReadXML.
		writer.WriteLine( string.Format( "\tpublic {0} void ReadXML(GameXmlReader reader)", generateType.IsValueType ? "" : (allTypes.ContainsKey( generateType.BaseType )? "override" : "virtual" ) ) );
		writer.WriteLine( "\t{" );
		if( allTypes.ContainsKey( generateType.BaseType ) )
		{
			writer.WriteLine( "\t\tbase.ReadXML(reader);\r\n" );
		}
		var props = new List< PropertyInfo >( generateType.GetProperties( BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly ) );
		// Sorting by metadata token keeps properties in declaration order, so the generated reads
		// match element order in the XML.
		props.Sort( new SortByMethod() );
		foreach( var pInfo in props )
		{
			// A property is read only at its topmost declaration, so an overridden property is not
			// read twice in both base and derived ReadXML.
			if( pInfo.CanRead && pInfo.CanWrite && 0 >= pInfo.GetIndexParameters().Length && false == is_xml_ignore( pInfo ) &&
				pInfo == get_base_property_info( pInfo ) ) 
			{
				if( allTypes.ContainsKey( pInfo.PropertyType ) || typeof( IGameXml ).IsAssignableFrom( pInfo.PropertyType ) )
				{
					writer.WriteLine( string.Format( "\t\t{0} = reader.ParseIGameXml<{1}>(\"{0}\");", pInfo.Name, make_instance_name( pInfo.PropertyType ) ) );
				}
				else if( typeof( IXmlSerializable ).IsAssignableFrom( pInfo.PropertyType ) )
				{
					writer.WriteLine( string.Format( "\t\t{0} = reader.ParseCustom<{1}>(\"{0}\");", pInfo.Name, make_instance_name( pInfo.PropertyType ) ) );
				}
				else if( typeof( ICollection).IsAssignableFrom( pInfo.PropertyType ) )
				{
					if( pInfo.PropertyType.IsGenericType )
					{
						var types = pInfo.PropertyType.GetGenericArguments();
						if( 1 == types.Length )
						{
							writer.WriteLine( string.Format( "\t\t{2} = reader.ParseGenericCollection<{0},{1}>(\"{2}\");", make_instance_name( pInfo.PropertyType ), types[ 0 ].Name, pInfo.Name ) );
						}
						else if( 1 < types.Length )
						{
							throw new InvalidOperationException( "We only have a parser for a single type" );
						}
					}
					else
					{
						writer.WriteLine( string.Format( "\t\t{1} = reader.ParseCollection<{0}>(\"{1}\");", make_instance_name( pInfo.PropertyType ), pInfo.Name ) );
					}
				}
				else if( typeof( Enum ).IsAssignableFrom( pInfo.PropertyType ) )
				{	// couldn't find a generic hook to pass in a enum type
					writer.WriteLine( string.Format( "\t\t{0} = reader.ParseEnum<{1}>(\"{0}\");", pInfo.Name, make_instance_name( pInfo.PropertyType ) ) );
				}
				else
				{
					write_parse_line( writer, pInfo );
				}
			}
		}
		writer.WriteLine( "\t}" );
		writer.WriteLine( "}\r\n" );
		if( !string.IsNullOrEmpty( generateType.Namespace ) )
		{
			writer.WriteLine( "}//namespace" );
		}
	}

	// write the parse line with the base system types 
	private static void write_parse_line( TextWriter writer, PropertyInfo pInfo )
	{
		foreach( var type in m_systemTypes )
		{
			if( pInfo.PropertyType == type )
			{
				// Produces a call such as reader.ParseInt32("Score"), matching the ParseXxx method
				// named after the system type.
				writer.WriteLine( string.Format( "\t\t{0} = reader.Parse{1}(\"{0}\");", pInfo.Name, pInfo.PropertyType.Name ) );
				return; // no point in going any further
			}
		}
		writer.WriteLine( string.Format( "\t\t{0} = reader.Parse<{1}>(\"{0}\");", pInfo.Name, make_instance_name( pInfo.PropertyType ) ) );
	}

	// for a virtual property, returns the property as declared further up the class hierarchy
	private static PropertyInfo get_base_property_info( PropertyInfo pInfo )
	{
		MethodInfo method = pInfo.GetGetMethod();
		if( null != method && method.IsVirtual )
		{
			Type baseType = pInfo.DeclaringType;
			// Walks up while the base type still exposes a property of the same name, stopping at
			// a getter marked NewSlot.
			while( null != baseType.BaseType.GetProperty( pInfo.Name ) )
			{
				baseType = baseType.BaseType;
				if( MethodAttributes.NewSlot == ( pInfo.GetGetMethod().Attributes & MethodAttributes.NewSlot ) )
				{
					break;
				}
			}
			if( null != baseType ) 
			{
				pInfo = baseType.GetProperty( pInfo.Name );
			}
		}
		return pInfo;
	}
	
	// returns true if the property has an XmlIgnore attribute. Checks the base declaration of virtual properties
	private static bool is_xml_ignore( PropertyInfo pInfo )
	{
		pInfo = get_base_property_info( pInfo );
		bool isIgnored;
		if( Attribute.IsDefined( pInfo, typeof( XmlIgnoreAttribute ) ) )
		{
			isIgnored = true;
		}
		else
		{
			isIgnored = false;
		}
		return isIgnored;
	}

	// generate the full type name used in the generated code
	private static string make_instance_name( Type type )
	{
		string name;
		if( type.IsGenericType )
		{
			var typeName = type.Name;
			// Reflection names generic types with a backtick and arity, for example List`1; the
			// suffix is cut to give List<...>.
			var backLink = typeName.IndexOf( "`" );
			if( -1 < backLink )
			{
				name = type.Name.Substring( 0, backLink );
			}
			else
			{
				name = type.Name;
			}
			name += "<";
			var types = type.GetGenericArguments();
			bool first = true;
			foreach( var t in types )
			{
				if( !first )
				{
					name += ",";
				}
				first = false;
				name += make_instance_name( t );
			}
			name += ">";
		}
		else
		{
			name = type.Name;
		}
		if( !string.IsNullOrEmpty( type.Namespace ) )
		{
			name = type.Namespace + "." + name;
		}
		return name;
	}

	private static string get_override( Type tp )
	{
		switch( tp.Name )
		{
		case "TrueTypeResource":
			// This type gets a fixed declaration instead of the one make_class_name would build.
			return "public partial class TrueTypeResource : Resource, IGameXml";
		default:
			break;
		}
		return "";
	}
	
	// generate the public class declaration 
	private static string make_class_name( Type tp, Dictionary< Type, Type > allTypes )
	{
		var over = get_override( tp );
		if( !string.IsNullOrEmpty( over ) )
		{
			return over;
		}
		string typeName = tp.Name;
		var typeNames = "";
		var constraint = "";
		if( tp.IsGenericType )
		{
			typeName = typeName.Split( '`' )[0] + "<";
			var types = tp.GetGenericArguments();
			bool first = true;
			for( int i = 0; i < types.Length; ++i )
			{
				if( !first )
				{
					typeName += ",";
				}
				first = false;
				typeName += "T" + (i+1);
			}
			typeName += ">";
			var firstParameter = tp.GetGenericTypeDefinition().GetGenericArguments()[0];
			var genericConstraints = firstParameter.GetGenericParameterConstraints();
			foreach( var constr in genericConstraints )
			{
				if( constr.IsInterface )
				{
					typeNames = typeNames + ", " + constr.Name;
				}
			}
			var atts = firstParameter.GenericParameterAttributes;
			switch( atts & GenericParameterAttributes.SpecialConstraintMask )
			{
			case GenericParameterAttributes.None:
				break;
			default:
				if( 0 < (atts & GenericParameterAttributes.DefaultConstructorConstraint) )
				{
					constraint += "new() ";
				}
				if( 0 < (atts & GenericParameterAttributes.ReferenceTypeConstraint) )
				{
					constraint += "class ";
				}
				if( 0 < (atts & GenericParameterAttributes.NotNullableValueTypeConstraint) )
				{
					constraint += "struct ";
				}
			break;
			}
		}
		string baseType = tp.BaseType != null && tp.BaseType != tp && allTypes.ContainsKey( tp.BaseType ) ? tp.BaseType.Name + "," : "";
		const string fmt = "public partial {0} {1} : {2} IGameXml {3} {4} {5}";
		// Constraints are always emitted against T1 only, for example "where T1 : new() class".
		return string.Format( fmt, tp.IsValueType? "struct" : "class", typeName, baseType, typeNames, (constraint.Length > 0? "where T1 :" : ""), constraint );
	}

	#region IComparer<PropertyInfo>
	private class SortByMethod : IComparer< PropertyInfo >
	{
		#region IComparer< PropertyInfo > implementation

		public int Compare( PropertyInfo a, PropertyInfo b )
		{
			// Metadata tokens increase in declaration order within a type.
			return a.MetadataToken.CompareTo( b.MetadataToken);
		}
		
		#endregion
	}
	#endregion
	#endregion generation methods

	#endregion parser generator methods

	public delegate object Handler();

	#region private class Serializer

	private class Serializer< T >
	{
		private XmlSerializer m_serializer;
		private XmlReader m_reader;

		public Serializer( XmlReader reader )
		{
			m_reader = reader;
			m_serializer = new XmlSerializer( typeof( T ) );
		}

		public object Handle()
		{
			return m_serializer.Deserialize( m_reader );
		}
	}
	#endregion private class Serializer
}
