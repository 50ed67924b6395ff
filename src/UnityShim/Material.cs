/*
 * Wraps a shader together with per-material uniform values and render state, and applies them to
 * the graphics context around a draw. Colours, textures and float arrays are held in maps keyed by
 * the shader's uniform index; most setters fill those maps and mark the cached opacity stale.
 * BeginPass binds the shader, pushes blend, cull, depth, scissor, textures, uniforms and colour
 * mask, and records the current scissor. EndPass must follow it to unbind those textures and
 * restore that scissor. The opaque property is recomputed lazily from the blend factors, the main
 * colour's alpha and the stored textures' opacity, and that recomputation also rewrites the
 * alpha-threshold uniform.
 */
using System;
using System.Collections.Generic;

using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Imaging;
using Sce.PlayStation.Core.Graphics;

namespace UnityShim
{
public class Material : UnityEngine.Object
{
  /// <summary>
  /// Shared by reference with any material built through the copy constructor, so Term on either
  /// one terminates it for both.
  /// </summary>
  Shader  m_shader;
  
  // Material, computed as opaques.
  Dictionary<int, Color>  m_colourValues = new Dictionary<int, Color>();
  /// <summary>
  /// Each map's key is a uniform index from the shader (via uniforms, colour, texture or
  /// alphaThreshold). setup_pass turns each non-null texture's key into a sampler stage through
  /// textureSamplerStages, so those keys must be ones the shader maps.
  /// </summary>
  Dictionary<int, Texture>  m_textureValues = new Dictionary<int, Texture>();
  Dictionary<int, float[]>  m_floatArrayValues = new Dictionary<int, float[]>();
  
  ColourMask  m_colourMask = ColourMask.RGB;
  /// <summary>
  /// Set whenever a colour, texture, blend factor or the blend flag changes; reading opaque clears
  /// it by recomputing.
  /// </summary>
  bool        m_opaqueDirty;
  /// <summary>
  /// Once opaque is assigned directly this stays true, and automatic recomputation never runs again
  /// for this material.
  /// </summary>
  bool        m_opaqueManual;
  bool        m_isOpaque = true;

  // Blend modes
  BlendFuncMode   m_blendFuncModeRgb;
  BlendFuncMode   m_blendFuncModeAlpha;
  /// <summary>
  /// Source factors start at One; destination factors keep the enum's default value.
  /// </summary>
  BlendFuncFactor m_srcBlendRgb = BlendFuncFactor.One, m_srcBlendAlpha = BlendFuncFactor.One, m_destBlendRgb, m_destBlendAlpha;
  
  /// <summary>
  /// Only depthTest starts true here; blend and cullFace start false.
  /// </summary>
  bool m_blend, m_cullFace, m_depthTest = true;
  bool m_scissor;
  Rectangle m_scissorRectangle;
  
  /// <summary>
  /// Read from the context in setup_pass and put back by EndPass, so it only has meaning between a
  /// BeginPass and its EndPass.
  /// </summary>
  ImageRect     m_prevScissor;
  
  /// <summary>
  /// Copied into shader.debug during setup_pass and reset at its end; it also gates the per-uniform
  /// logging there.
  /// </summary>
  public static bool debug;
  
  /// <summary>
  /// A manual assignment permanently overrides the computed value. Reading while dirty runs
  /// compute_opaque, so this getter can also overwrite the alpha-threshold uniform as a side
  /// effect.
  /// </summary>
  public bool       opaque {
      get { if ( !m_opaqueManual && m_opaqueDirty ) compute_opaque();  return m_isOpaque; }
      set { m_opaqueManual = true; m_isOpaque = value; }
  }
  public ColourMask   colourMask { get { return m_colourMask; } set { m_colourMask = value;}}

  public Shader     shader { get { return m_shader; }}

  /// <summary>
  /// Writes only the shader's main colour uniform. Without a shader, or when that index is
  /// negative, the value is dropped silently.
  /// </summary>
  public Color      color { 
    set { 
        if ( m_shader != null && m_shader.colour >= 0 ) {
            m_colourValues[ m_shader.colour ] = value;
            m_opaqueDirty = true;
        }
    }
  }

  /// <summary>
  /// The getter needs a shader and a texture already stored under its texture index; otherwise the
  /// shader dereference or the dictionary lookup throws.
  /// </summary>
  public Texture    mainTexture { 
  
    get { return m_textureValues[ m_shader.texture ]; }
    
    set {
        if ( m_shader != null && m_shader.texture >= 0 ) { 
            m_textureValues[ m_shader.texture ] = value; 
            m_opaqueDirty = true;
        }
    }
  }

  /// <summary>
  /// Needs a shader, and reads the count from the shader rather than from the stored textures.
  /// </summary>
  public int        textureCount    { get { return m_shader.num2DTextures; }}

  /// <summary>
  /// Stored as a one-element float array in 0..1 and exposed as a byte. Example: setting 128 stores
  /// 128/255 ≈ 0.502, and reading gives (byte)(0.502*255 + 0.5) = 128, so values round-trip.
  /// Reading returns 0 when there is no shader, the shader lacks the uniform, or nothing has been
  /// stored yet.
  /// </summary>
  public byte       alphaThreshold  { 
    get {
        if ( m_shader != null ) {
            if ( m_shader.alphaThreshold >= 0 ) {
                if ( m_floatArrayValues.ContainsKey( m_shader.alphaThreshold ) ) {
                    float[]     floatArray = m_floatArrayValues[ m_shader.alphaThreshold ]; 
                    if ( floatArray.Length == 1) {
                        return (byte)( floatArray[0] * 255 + 0.5f );
                    } else {
                        throw new InvalidOperationException("Incorrect number of alpha threshold values in material");
                    }
                }   
            } else {
                Debug.Log( "Shader does not contain an alpha threshold");
            }
        }
        return 0;
    }
    // Throws when there is no shader, but a shader without the uniform ignores the value. An
    // existing array is written in place, and a copied material shares that array, so both
    // materials see the change.
    set {
        if ( m_shader != null ) {
            if ( m_shader.alphaThreshold >=0 ) {
                float   f = value / 255.0f;
                
                if ( m_floatArrayValues.ContainsKey( m_shader.alphaThreshold ) ) {
                    m_floatArrayValues[ m_shader.alphaThreshold ][0] = f;
                } else {
                    m_floatArrayValues.Add( m_shader.alphaThreshold, new float[] { f } );
                }
            } 
            
            } else {
                throw new InvalidOperationException("No shader in the material" );
            }
    }
  }
  
  /// <summary>
  /// Write-only shortcut that sets the RGB and alpha modes together. Modes do not affect opacity,
  /// so nothing is marked dirty.
  /// </summary>
  public BlendFuncMode blendFuncMode {
    set { 
        m_blendFuncModeRgb = m_blendFuncModeAlpha = value;
    }
  }
  public BlendFuncMode blendFuncModeRgb {
    get { return m_blendFuncModeRgb; } 
    set { m_blendFuncModeRgb = value; }
  }    
  
  public BlendFuncMode blendFuncModeAlpha {
    get { return m_blendFuncModeAlpha; } 
    set { m_blendFuncModeAlpha = value; }
  }    

  /// <summary>
  /// Sets both source factors at once. Like every factor setter it marks opacity stale, because
  /// compute_opaque inspects these factors.
  /// </summary>
  public BlendFuncFactor srcBlend {
    set { 
        m_srcBlendRgb = m_srcBlendAlpha = value;
        m_opaqueDirty = true;
    }
  }
  public BlendFuncFactor srcBlendRgb {
    get { return m_srcBlendRgb; }
    set { 
        m_srcBlendRgb = value;
        m_opaqueDirty = true;
    }
  }    
  public BlendFuncFactor srcBlendAlpha {
    get { return m_srcBlendAlpha; }
    set { 
        m_srcBlendAlpha = value;
        m_opaqueDirty = true;
    }
  }    
  
  public BlendFuncFactor destBlend {
    set { 
        m_destBlendRgb = m_destBlendAlpha = value;
        m_opaqueDirty = true;
    }
  }
  public BlendFuncFactor destBlendRgb {
    get { return m_destBlendRgb; } 
    set { 
        m_destBlendRgb = value;
        m_opaqueDirty = true;
    }
  }    
  
  public BlendFuncFactor destBlendAlpha {
    get { return m_destBlendAlpha; } 
    set { 
        m_destBlendAlpha = value;
        m_opaqueDirty = true;
    }
  }    
  
  /// <summary>
  /// Of these flags, only blend feeds the opacity calculation, so only it marks the cache dirty.
  /// </summary>
  public bool blend { get { return m_blend; } set { m_blend = value; m_opaqueDirty = true; }}
  public bool cullFace { get { return m_cullFace; } set { m_cullFace = value; }}
  public bool depthTest { get { return m_depthTest; } set { m_depthTest = value; }}
  
  public bool depthWrite { get { return m_depthWrite; } set { m_depthWrite = value; }}
  
  /// <summary>
  /// Declared after its property, but field initialisers run before any constructor body, so it
  /// starts true.
  /// </summary>
  bool m_depthWrite = true;

  /// <summary>
  /// When false, setup_pass still enables the scissor test but leaves the context's current
  /// rectangle in place.
  /// </summary>
  public bool scissor { get { return m_scissor; } set { m_scissor = value; }}
  
  /// <summary>
  /// Measured in Screen.width by Screen.height units with Y growing downward; setup_pass converts
  /// it to device pixels.
  /// </summary>
  public Rectangle  scissorRectangle    { get { return m_scissorRectangle; } set { m_scissorRectangle = value;}}

  /// <summary>
  /// Creates a material with no shader. The shader-dependent setters then do nothing, assigning
  /// alphaThreshold throws, and BeginPass is a no-op.
  /// </summary>
  public Material()
  {
  }
  
  public Material( string shaderSource )
  {
    m_shader = new Shader(shaderSource);
  }
  
  public Material( string vertexFileName, string pixelFileName )
  {
    m_shader = new Shader(vertexFileName,pixelFileName);
  }
  
  /// <summary>
  /// Copies the maps entry by entry, so the maps are new, but the shader and the textures and float
  /// arrays inside the maps are the same objects as in other. The manual opaque flag and value are
  /// not copied; marking the copy dirty makes its first opaque read recompute.
  /// </summary>
  public Material( Material other )
  {
    m_shader = other.m_shader;
    
    foreach ( KeyValuePair<int,Color> pair in other.m_colourValues ) {
        m_colourValues.Add( pair.Key, pair.Value );
    }
    foreach ( KeyValuePair<int,Texture> pair in other.m_textureValues ) {
        m_textureValues.Add( pair.Key, pair.Value );
    }
    foreach ( KeyValuePair<int, float[]> pair in other.m_floatArrayValues ) {
        m_floatArrayValues.Add( pair.Key, pair.Value );
    }

    m_colourMask            = other.m_colourMask;
    m_blendFuncModeRgb      = other.m_blendFuncModeRgb;
    m_blendFuncModeAlpha    = other.m_blendFuncModeAlpha;
    m_srcBlendRgb           = other.m_srcBlendRgb;
    m_srcBlendAlpha         = other.m_srcBlendAlpha;
    m_destBlendRgb          = other.m_destBlendRgb;
    m_destBlendAlpha        = other.m_destBlendAlpha;
    m_blend                 = other.m_blend;
    m_cullFace              = other.m_cullFace;
    m_depthTest             = other.m_depthTest;
    
    m_opaqueDirty           = true;
    
    m_scissor               = other.m_scissor;
    m_scissorRectangle      = other.m_scissorRectangle;
    m_depthWrite            = other.m_depthWrite;
  }
  
  /// <summary>
  /// Terminates the shader, which a copied material may still be using.
  /// </summary>
  public void Term()
  {
    if ( shader != null )
        shader.Term();
  }
  
  /// <summary>
  /// Applies the same mode and factors to the RGB and alpha channels.
  /// </summary>
  public void BlendMode( BlendFuncMode func, BlendFuncFactor src, BlendFuncFactor dest )
  {
    blendFuncMode = func;
    srcBlend = src;
    destBlend = dest;
  }
  
  /// <summary>
  /// Binds the shader with a transform, then applies this material's state. Does nothing without a
  /// shader, and each call must be matched by EndPass.
  /// </summary>
  internal void BeginPass( ref Matrix4 transform )
  {
    if ( shader != null ) {
        shader.SetPass( ref transform );
        setup_pass();
    }
  }
  
  internal  void BeginPass()
  {
    if ( shader != null ) {
        shader.SetPass();
        setup_pass();
    }
  }
  
  /// <summary>
  /// Pushes all render state on every pass. The scissor is the exception: it is reprogrammed only
  /// when this material uses one and the converted rectangle differs from the current one.
  /// </summary>
  void setup_pass()
  {
        shader.debug = debug;
        
       Performance.instance.AddTextureState();
        
        GraphicsSystem.context.Enable( EnableMode.Blend, m_blend );
        GraphicsSystem.context.SetBlendFuncRgb( m_blendFuncModeRgb, m_srcBlendRgb, m_destBlendRgb );
        GraphicsSystem.context.SetBlendFuncAlpha( m_blendFuncModeAlpha, m_srcBlendAlpha, m_destBlendAlpha );
        GraphicsSystem.context.Enable( EnableMode.CullFace, m_cullFace );
        GraphicsSystem.context.Enable( EnableMode.DepthTest, m_depthTest );
        GraphicsSystem.context.SetDepthFunc( DepthFuncMode.LEqual, m_depthWrite );
        // The test is always on, so a material without its own scissor is clipped by whatever
        // rectangle is already set.
        GraphicsSystem.context.Enable( EnableMode.ScissorTest, true );
        
        // Saved before any change, so EndPass can restore it even when this pass leaves it alone.
        m_prevScissor = GraphicsSystem.context.GetScissor();
        ImageRect   i;
        
        // Example with Screen.width 480, clampWidth 960, Screen.height 272, clampHeight 544 and
        // zero device offset: a rectangle at (10, 20) of size 100×50 becomes X 20, Width 200 and
        // Height 100.
        if ( m_scissor ) {
            // Convert from "screen coords" to scissor region.
            i.X = (int)(m_scissorRectangle.X * Screen.clampWidth / Screen.width + Screen.offsetDevice.X);
            // Flips Y to a bottom-left origin. In the example above the top edge 20 scales to 40
            // and the height to 100, so Y = 544 − (40 + 100) = 404.
            i.Y = Screen.clampHeight - ( (int)(m_scissorRectangle.Y * Screen.clampHeight/ Screen.height) + 
                (int)(m_scissorRectangle.Height * Screen.clampHeight / Screen.height)) + (int)Screen.offsetDevice.Y;
            i.Width = (int)(m_scissorRectangle.Width * Screen.clampWidth / Screen.width);
            i.Height = (int)(m_scissorRectangle.Height * Screen.clampHeight / Screen.height);    

            // Skips the context call when the rectangle is already current.
            if ( !i.Equals( m_prevScissor ) ) {
                GraphicsSystem.context.SetScissor(i);
            }
        }
        
        
        // Null entries are skipped, so their sampler stage keeps whatever texture was bound
        // before.
        foreach ( KeyValuePair<int, Texture> pair in m_textureValues ) {
            Texture t = pair.Value;
            if ( t != null ) {
                int     samplerStage = shader.textureSamplerStages[pair.Key];
                
                if ( debug ) 
                    Debug.Log( string.Format( "Setting texture {3} ({0},{1}) on stage {2}", t.sceTexture.Width, t.sceTexture.Height, samplerStage, t.name));
                    
                GraphicsSystem.context.SetTexture( samplerStage, t.sceTexture );
                
            } else {
                if ( debug ) 
                    Debug.Log(  string.Format( "NULL texture on uniform {0}", pair.Key ) );
            }
        }
        
        if ( debug && m_textureValues.Count == 0 )
        {
            Debug.Log( string.Format( "No texture values to set") ); 
        }
        
        // Colours and float arrays are set through the shader by uniform index, after SetPass has
        // bound it.
        foreach ( KeyValuePair<int, Color> pair in m_colourValues ) {
            if ( debug ) 
                Debug.Log( string.Format( "Setting colour ({0},{1},{2},{3}) on stage {4}", pair.Value.red, pair.Value.green, pair.Value.blue, pair.Value.alpha, pair.Key ) );
                
            shader.SetColour( pair.Key, pair.Value );
        }
        
        
        foreach ( KeyValuePair<int, float[]> pair in m_floatArrayValues ) {
            if ( debug ) 
                Debug.Log( string.Format( "Setting float array on stage {0}", pair.Key ) );
                
            shader.SetFloats( pair.Key, pair.Value );
        }
        
        // The cast through byte relies on ColourMask values matching the platform ColorMask bits.
        GraphicsSystem.context.SetColorMask( (ColorMask)(byte)m_colourMask );
        
        // Limits shader debug output to this setup step.
        shader.debug = false;

  }
  
  /// <summary>
  /// Undoes part of setup_pass: it clears the sampler stage of each non-null texture and restores
  /// the saved scissor. Blend, depth and the other states stay as set.
  /// </summary>
  internal void     EndPass()
  {
    if ( shader != null ) {
    
        foreach ( KeyValuePair<int, Texture> pair in m_textureValues ) {
            Texture t = pair.Value;
            if ( t != null ) {
                int     samplerStage = shader.textureSamplerStages[pair.Key];
                
                GraphicsSystem.context.SetTexture( samplerStage, null );
            }
        }
        
        GraphicsSystem.context.SetScissor( m_prevScissor );
        
        
    }
  }
  
  /// <summary>
  /// Draws from the wrapped platform buffer through the overload below.
  /// </summary>
  public void       DrawPrimitivesImmediately( DrawMode primType, VertBuffer vertBuffer, int startOffset, int count, float zValue )
  {
    DrawPrimitivesImmediately( primType, vertBuffer.sceVertexBuffer, startOffset, count, zValue );
  }
  
  /// <summary>
  /// Runs a full BeginPass/EndPass around one DrawArrays call. The buffer is bound to slot 0 and
  /// cleared afterwards so it is not left bound, and count vertices are drawn from startOffset.
  /// </summary>
  public void       DrawPrimitivesImmediately( DrawMode primType, Sce.PlayStation.Core.Graphics.VertexBuffer sceVertBuffer, int startOffset, int count, float zValue )
  {
    BeginPass();
    
    GraphicsSystem.context.SetVertexBuffer(0, sceVertBuffer );
    Performance.instance.AddDrawCall();
    GraphicsSystem.context.DrawArrays(primType, startOffset, count);
    
    GraphicsSystem.context.SetVertexBuffer(0, null );
                
    EndPass();
  }

  /// <summary>
  /// Resolves the name to a uniform index through the shader, asserts that it is a texture, and
  /// stores the texture under that index. An unknown name is logged and nothing is stored.
  /// </summary>
  public void SetTexture( string attribName, Texture texture )
  {
    if ( m_shader != null ) {
        if ( m_shader.uniforms.ContainsKey( attribName ) ) {
            int idx = m_shader.uniforms[ attribName ];
            Errors.Assert( m_shader.IsTexture( idx ));
            
            m_textureValues[ idx ] = texture;
            m_opaqueDirty = true;

        } else {
            Debug.LogError( "Shader: " + name + " does not contain texture " + attribName );
        }
    }
  }

  /// <summary>
  /// Takes an ordinal texture slot and maps it to the uniform index through
  /// textureAttributeIndices.
  /// </summary>
  public void SetTexture( int textureIndex, Texture texture )
  {
    if ( m_shader != null ) {

        int idx = m_shader.textureAttributeIndices[textureIndex];
        m_textureValues[ idx ] = texture;
        m_opaqueDirty = true;
    }
  }

  /// <summary>
  /// Same lookup as the named SetTexture, but asserts a colour uniform.
  /// </summary>
  public void SetColor( string attribName, Color colour )
  {
    if ( m_shader != null ) {
        if ( m_shader.uniforms.ContainsKey( attribName ) ) {
            int idx = m_shader.uniforms[ attribName ];
            Errors.Assert( m_shader.IsColour(idx));
            
            m_colourValues[idx] = colour;
            m_opaqueDirty = true;

        } else {
            Debug.LogError( "Shader: " + name + " does not contain colour " + attribName );
        }
    }
  }

  /// <summary>
  /// Stores the array itself, not a copy, and does not mark opacity stale. On an unknown name it
  /// also reports whether the program has a uniform or an attribute of that name with another type.
  /// </summary>
  public void SetFloats( string attribName, params float[] floats )
  {
    if ( m_shader != null ) {
        if ( m_shader.uniforms.ContainsKey( attribName ) ) {
            int idx = m_shader.uniforms[ attribName ];
            Errors.Assert( m_shader.IsFloat(idx));
            
            m_floatArrayValues[idx] = floats;
            
        } else {
            Debug.LogError( "Shader: " + name + " does not contain floats " + attribName );
            
            int u = m_shader.program.FindUniform( attribName );
            if ( u >= 0 ) {
                Debug.LogError( string.Format("Shader: did contain uniform {0} - but it was {1}", attribName, m_shader.program.GetUniformType(u).ToString() ));          
            }

            int a = m_shader.program.FindAttribute( attribName );
            if ( a >= 0 ) {
                Debug.LogError( string.Format("Shader: did contain attribute {0} - but it was {1}", attribName, m_shader.program.GetAttributeType(a).ToString() ));          
            }
            
            
        }
    }
  }
  
  public void DumpUniforms()
  {
    if ( m_shader != null) {
        Debug.Log( "DumpUniforms" );
        m_shader.DumpUniforms();
    }
  }
  
  /// <summary>
  /// Opaque unless blending is on, at least one factor is neither Zero nor One, and either the main
  /// colour's alpha is not about 1 or a stored texture is not opaque. Example: blend on, a
  /// non-Zero/One source factor and colour alpha 0.5 give false, so the threshold becomes 1
  /// (1/255). With blend off the result is true and the threshold is 255.
  /// </summary>
  void compute_opaque()
  {
    bool    opaque = true;
    
    if ( m_blend ) {
        if ( !opaque_blend( m_srcBlendRgb ) || !opaque_blend( m_srcBlendAlpha ) || !opaque_blend( m_destBlendRgb ) || !opaque_blend( m_destBlendAlpha )) {
            // Does the material contain a colour with alpha component, is it translucent?
            if ( m_shader != null && m_shader.colour >= 0 && m_colourValues.ContainsKey( m_shader.colour ) && !Mathf.Approximately( m_colourValues[m_shader.colour].alpha, 1 ) ) 
                    opaque = false;
            
            // Does the material contain a texture with alpha component.
            if ( opaque ) {
                // Textures default to not opaque, so any texture whose opaque flag was never set
                // makes the material translucent here.
                foreach ( Texture t in m_textureValues.Values ) {
                    if ( t != null && !t.opaque ) {
                        opaque = false;
                        break;
                    }
                }
            }
        }
    } 
    
    // A material made without a shader has no threshold to write.
    if ( m_shader != null ) {
        if ( !opaque ) {
            alphaThreshold = 1;
        }  else {
            alphaThreshold = 255;
        }
    }
    
    m_isOpaque = opaque;
    m_opaqueDirty = false;
  }
  
  
  /// <summary>
  /// Only Zero and One count as opaque factors; every other factor returns false.
  /// </summary>
  static bool opaque_blend( BlendFuncFactor factor )
  {
    bool opaque = false;

    switch ( factor ) {
        case BlendFuncFactor.Zero:
            opaque = true; break;
            
        case BlendFuncFactor.One:
            opaque = true; break;
    }
    
    return opaque;
  }
}


}
