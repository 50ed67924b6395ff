using Sce.PlayStation.Core.Graphics;
using Sce.PlayStation.Core;
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityShim
{
    /// <summary>
    /// Shim class for UnityEngine.Shader
    /// </summary>
    public class Shader : UnityEngine.Object
    {
        private const string MODEL_VIEW_PROJECTION_UNIFORM = "projViewMatrix";
        private const string COLOUR_UNIFORM = "_Color";
        private const string TEXTURE_UNIFORM = "_MainTex";
        private const string ALPHA_THRESHOLD_UNIFORM = "_AlphaThreshold";

        private ShaderProgram m_program;
        private Dictionary<string, int> m_uniforms = new Dictionary<string, int>();
        private Dictionary<int, int> m_textureAttributeIndices = new Dictionary<int, int>();
        // Builds an index of texture samplers
        private Dictionary<int, int> m_textureSamplerStages = new Dictionary<int, int>();
        private int m_mvp = -1;
        private int m_colour = -1;
        private int m_texture = -1;
        private int m_alphaThreshold = -1;
        private int m_num2DTextures = 0;
        private int m_num3DTextures = 0;
        private int m_numCubeTextures = 0;
        private bool m_debug = false;


        internal ShaderProgram program
        {
            get { return m_program; }
            set { m_program = value; cache_uniforms(); }
        }
        public Dictionary<string, int> uniforms { get { return m_uniforms; } }
        public Dictionary<int, int> textureAttributeIndices { get { return m_textureAttributeIndices; } }
        public Dictionary<int, int> textureSamplerStages { get { return m_textureSamplerStages; } }

        public int modelViewProjection { get { return m_mvp; } }
        public int colour { get { return m_colour; } }
        public int texture { get { return m_texture; } }
        public int alphaThreshold { get { return m_alphaThreshold; } }

        public int num2DTextures { get { return m_num2DTextures; } }
        public int num3DTextures { get { return m_num3DTextures; } }
        public int numCubeTextures { get { return m_numCubeTextures; } }

        public bool debug { get { return m_debug; } set { m_debug = value; } }


        /// <summary>
        /// Construct a Shader object from the specified shader (source) code.
        /// </summary>
        /// <param name="shaderSource">the source code of the vertex and fragment shaders</param>
        public Shader(string shaderSource)
        {
        }

        /// <summary>
        /// Construct a shader. The names outlined in the "PlayStation Mobile Shading Language Compiler
        /// for Cg User's Guide" indicate metadata is required in the shader source code. However it is optional.
        /// You must provide metadata if you want to call ShaderProgram.FindUniform, or
        /// ShaderProgram.FindAttribute, and you can obtain what you believe is 'machine' friendly 'names'
        /// for uniforms and attributes via ShaderProgram.GetUniformName, ShaderProgram.GetAttributeName
        /// without supplying metadata.
        /// </summary>
        /// <param name="vertexFileName">Path to the vertex shader file</param>
        /// <param name="pixelFileName">Path to the pxel shader file</param>
        public Shader(string vertexFileName, string pixelFileName)
        {
            // Only the pixel file name is used: the compiled program is loaded from a .cgx file
            // with that base name in the same directory, so vertexFileName has no effect on which
            // program loads.
            string path = Path.Combine(Path.GetDirectoryName(pixelFileName), Path.GetFileNameWithoutExtension(pixelFileName) + ".cgx");

            try
            {
                // Assigning through the property rather than the field also rebuilds the uniform
                // caches for the new program.
                program = new ShaderProgram(path);
                do_bindings(program);

                // This check runs after the program has already been used, so it only catches a null
                // that the constructor call itself left behind.
                if (null == program) { throw new InvalidOperationException("Failed to compiler shader: " + pixelFileName); }
                // A program with no vertex attributes cannot be fed geometry, so construction fails
                // here rather than at draw time.
                if (program.AttributeCount == 0) { throw new InvalidOperationException("Something is very fishy with shader: " + pixelFileName); }
            }
            catch
            {
                // The caller gets no shader to Term, so a program already made is released here.
                Term();
                throw;
            }

            name = Path.GetFileNameWithoutExtension(pixelFileName);
        }

        ~Shader()
        {
        }

        #region UnityEngine.Object
        public void Term()
        {
            if (null != program)
            {
                // Setting the property to null afterwards clears the uniform caches and resets the
                // texture counts through cache_uniforms.
                program.Dispose();
                program = null;
            }
        }
        #endregion

        #region Functions
        /// <summary>
        /// Determine whether the uniform is a texture. Texture is a 2D or cubemap texture.
        /// </summary>
        /// <param name="attribIdx">The index of the uniform in the program</param>
        /// <returns>True if the uniform is a texture, false otherwise</returns>
        public bool IsTexture(int attribIdx)
        {
            // Indices outside the program's uniform range report false instead of throwing, so a
            // -1 from a failed lookup is treated as "not a texture".
            if (attribIdx < 0 || attribIdx >= program.UniformCount) { return false; }

            bool isTexture = false;
            ShaderUniformType type = m_program.GetUniformType(attribIdx);

            switch (type)
            {
                case ShaderUniformType.Sampler2D:
                    isTexture = true;
                    break;
                case ShaderUniformType.SamplerCube:
                    isTexture = true;
                    break;
            }

            return isTexture;
        }

        /// <summary>
        /// Determine whether the uniform is a colour, specifically that the number of components in
        /// the vector is float x 4.
        /// </summary>
        /// <param name="attribIdx">The index of the uniform in the program</param>
        /// <returns>True if the uniform is a colour, false otherwise</returns>
        public bool IsColour(int attribIdx)
        {
            if (attribIdx < 0 || attribIdx >= program.UniformCount) { return false; }

            bool isFloatVec4 = false;
            ShaderUniformType type = m_program.GetUniformType(attribIdx);

            switch (type)
            {
                // Any float4 uniform counts as a colour; the name of the uniform is not checked.
                case ShaderUniformType.FloatVector4:
                    isFloatVec4 = true;
                    break;
            }

            return isFloatVec4;
        }

        /// <summary>
        /// Determine whether a uniform is a float, vector of floats or matrix of floats.
        /// </summary>
        /// <param name="attribIdx">The index of the uniform in the program</param>
        /// <returns>True if the uniform is float based, false otherwise</returns>
        public bool IsFloat(int attribIdx)
        {
            if (attribIdx < 0 || attribIdx >= program.UniformCount) { return false; }

            bool isFloat = false;
            ShaderUniformType type = m_program.GetUniformType(attribIdx);

            switch (type)
            {
                case ShaderUniformType.Float:
                case ShaderUniformType.FloatVector2:
                case ShaderUniformType.FloatVector3:
                case ShaderUniformType.FloatVector4:
                case ShaderUniformType.FloatMatrix2x2:
                case ShaderUniformType.FloatMatrix3x3:
                case ShaderUniformType.FloatMatrix4x4:
                    isFloat = true;
                    break;
            }

            return isFloat;
        }

        /// <summary>
        /// Set the colour of a named uniform ("_Color")
        /// </summary>
        /// <param name="attribIdx"></param>
        /// <param name="colour"></param>
        internal void SetColour(int attribIdx, Color colour)
        {
            // Out-of-range indices, including the -1 left in m_colour when "_Color" is absent, are
            // silently ignored.
            if (attribIdx >= 0
                && attribIdx < program.UniformCount)
            {
                Sce.PlayStation.Core.Vector4 v4 = new Sce.PlayStation.Core.Vector4(colour.red, colour.green, colour.blue, colour.alpha);
                
                program.SetUniformValue(attribIdx, ref v4);

                if (debug)
                {
                    Debug.Log(String.Format("Shader: SetColour ({0}), Vector4({1}, {2}, {3}, {4})", attribIdx, colour.red, colour.green, colour.blue, colour.alpha));
                }
            }
        }

        /// <summary>
        /// Set shader uniforms to floats given a stored index
        /// There is a lot of nasty logic (below) to convert floats into vectors, the PlayStation API for this is too static.
        /// </summary>
        /// <param name="attribIdx"></param>
        /// <param name="floats"></param>
        internal void SetFloats(int attribIdx, params float[] floats)
        {
            // The floats array must hold size elements per scalar, 2, 3, 4 or 16 per vector or
            // matrix element. A shorter array throws IndexOutOfRangeException partway through,
            // after earlier elements were already set. For example, a float3 array uniform of size
            // 2 reads floats[0..5].
            if (attribIdx >= 0 && attribIdx < program.UniformCount)
            {
                ShaderUniformType type = m_program.GetUniformType(attribIdx);
                int size = m_program.GetUniformSize(attribIdx);

                switch (type)
                {
                    case ShaderUniformType.Float:
                        {
                            for (int ii = 0; ii < size; ++ii)
                            {
                                program.SetUniformValue(attribIdx, ii, floats[ii]);

                                if (debug)
                                {
                                    // Each log line prints the first element of floats, not the
                                    // element being set at index ii.
                                    Debug.Log(String.Format("Shader: SetFloats[{2}] ({0}), float({1})", attribIdx, floats[0], ii));
                                }
                            }
                        }
                        break;
                    case ShaderUniformType.FloatVector2:
                        {
                            for (int ii = 0; ii < size; ++ii)
                            {
                                Sce.PlayStation.Core.Vector2 v2 = new Sce.PlayStation.Core.Vector2(floats[ii * 2], floats[ii * 2 + 1]);
                                program.SetUniformValue(attribIdx, ii, ref v2);

                                if (debug)
                                {
                                    Debug.Log(String.Format("Shader: SetFloats[{3}] ({0}), Vector2({1}, {2})", attribIdx, floats[0], floats[1], ii));
                                }
                            }
                        }
                        break;
                    case ShaderUniformType.FloatVector3:
                        {
                            for (int ii = 0; ii < size; ++ii)
                            {
                                Sce.PlayStation.Core.Vector3 v3 = new Sce.PlayStation.Core.Vector3(floats[ii * 3], floats[ii * 3 + 1], floats[ii * 3 + 2]);
                                program.SetUniformValue(attribIdx, ii, ref v3);

                                if (debug)
                                {
                                    Debug.Log(String.Format("Shader: SetFloats[{4}] ({0}), Vector3({1},{2},{3})", attribIdx, floats[0], floats[1], floats[2], ii));
                                }
                            }
                        }
                        break;
                    case ShaderUniformType.FloatVector4:
                        {
                            for (int ii = 0; ii < size; ++ii)
                            {
                                Sce.PlayStation.Core.Vector4 v4 = new Sce.PlayStation.Core.Vector4(floats[ii * 4], floats[ii * 4 + 1], floats[ii * 4 + 2], floats[ii * 4 + 3]);
                                program.SetUniformValue(attribIdx, ii, ref v4);

                                if (debug)
                                {
                                    Debug.Log(String.Format("Shader: SetFloats[{5}] ({0}), Vector4({1},{2},{3},{4})", attribIdx, floats[0], floats[1], floats[2], floats[3], ii));
                                }
                            }
                        }
                        break;
                    case ShaderUniformType.FloatMatrix4x4:
                        {
                            for (int ii = 0; ii < size; ++ii)
                            {
                                Matrix4 mat4 = new Matrix4(floats[ii * 16 + 0], floats[ii * 16 + 1], floats[ii * 16 + 2], floats[ii * 16 + 3],
                                                         floats[ii * 16 + 4], floats[ii * 16 + 5], floats[ii * 16 + 6], floats[ii * 16 + 7],
                                                         floats[ii * 16 + 8], floats[ii * 16 + 9], floats[ii * 16 + 10], floats[ii * 16 + 11],
                                                         floats[ii * 16 + 12], floats[ii * 16 + 13], floats[ii * 16 + 14], floats[ii * 16 + 15]);
                                program.SetUniformValue(attribIdx, ii, ref mat4);

                                if (debug)
                                {
                                    Debug.Log(String.Format("Shader: SetFloats[{1}] ({0}), Matrix4()", attribIdx, ii));
                                }
                            }
                        }
                        break;
                    // Matrix 2x2 and 3x3, integer and any other types hand the whole array to the
                    // SDK in a single call.
                    default:
                        {
                            // This handles all the cases not handled above pass through to PSM API
                            program.SetUniformValue(attribIdx, floats);
                            if (debug)
                            {
                                Debug.Log(String.Format("Shader: SetFloats ({0}), floats[]", attribIdx));
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Set a Int based shader uniform. This is not doing type checking.
        /// </summary>
        /// <param name="attribIdx"></param>
        /// <param name="integer"></param>
        internal void SetInt(int attribIdx, int integer)
        {
            // The uniform type is not checked, so the caller must pass an index whose uniform
            // accepts an int.
            if (attribIdx >= 0
                && attribIdx < program.UniformCount)
            {
                program.SetUniformValue(attribIdx, integer);
            }
        }

        /// <summary>
        /// Calls shader->SetPass() with the current 'cached' PlayStation API matrix 
        /// </summary>
        internal void SetPass()
        {
            // The matrix comes from GL.current at call time, so any GL matrix changes must happen
            // before this call.
            Matrix4 cached = GL.current;
            SetPass(ref cached);
        }

        /// <summary>
        /// Calls shader->SetPass() with a transform we cache in the shader
        /// </summary>
        /// <param name="transform"></param>
        internal void SetPass(ref Matrix4 transform)
        {
            if (Material.debug)
            {
                Debug.Log(String.Format("SetPass on Shader: {0}", name));
            }

            // The program is bound before the matrix is set, so the transform is written to the
            // program that is about to draw.
            GraphicsSystem.context.SetShaderProgram(program);
            SetTransform(ref transform);
        }

        internal void SetTransform(ref Matrix4 transform)
        {
            // Set the PlayStation Matrix to be used by shader before render
            if (m_mvp >= 0)
            {
                if (Material.debug)
                {
                    Debug.Log(String.Format("Setting Transform on stage {0}", m_mvp));
                }

                program.SetUniformValue(m_mvp, ref transform);
            }
        }

        internal void DumpUniforms()
        {
            int count = program.UniformCount;
            for (int ii = 0; ii < count; ++ii)
            {
                Debug.Log(String.Format("Shader: {3} Uniform {0} - {1} - {2}", ii, program.GetUniformName(ii), program.GetUniformType(ii).ToString(), name));
            }

            count = program.AttributeCount;
            for (int ii = 0; ii < count; ++ii)
            {
                Debug.Log(String.Format("Shader: {3} Attribute {0} - {1} - {2}", ii, program.GetAttributeName(ii), program.GetAttributeType(ii).ToString(), name));
            }
        }

        #endregion

        private void cache_uniforms()
        {
            // m_mvp, m_colour, m_texture, m_alphaThreshold and m_textureAttributeIndices are not
            // reset here. After a program change, they can keep indices from the previous program.
            m_uniforms.Clear();
            m_textureSamplerStages.Clear();
            m_num2DTextures = m_num3DTextures = m_numCubeTextures = 0;

            if (null != m_program)
            {
                int samplerIndex = 0;

                for (int ii = 0; ii < m_program.UniformCount; ++ii)
                {
                    ShaderUniformType type = m_program.GetUniformType(ii);
                    string uniformName = m_program.GetUniformName(ii);

                    // Add throws on a duplicate name, so each uniform name is assumed to appear
                    // only once per program.
                    m_uniforms.Add(uniformName, ii);

                    // Performance: Strings are hashed in C# so switching on a string is quicker than a for loop comparing strings
                    switch (uniformName)
                    {
                        case MODEL_VIEW_PROJECTION_UNIFORM:
                            // A well-known name with the wrong type only trips the assert; the
                            // index is still recorded.
                            Errors.Assert(type == ShaderUniformType.FloatMatrix4x4);
                            m_mvp = ii;
                            break;
                        case COLOUR_UNIFORM:
                            Errors.Assert(type == ShaderUniformType.FloatVector4);
                            m_colour = ii;
                            break;
                        case TEXTURE_UNIFORM:
                            Errors.Assert(type == ShaderUniformType.Sampler2D);
                            m_texture = ii;
                            break;
                        case ALPHA_THRESHOLD_UNIFORM:
                            Errors.Assert(type == ShaderUniformType.Float);
                            m_alphaThreshold = ii;
                            break;
                        default: break;
                    }

                    // We don't do unsigned/signed integer types, no one really uses them
                    switch (type)
                    {
                        case ShaderUniformType.Sampler2D:
                            {
                                m_num2DTextures++;

                                // Attribute index to sampler index, what stage to bind to (below)
                                m_textureSamplerStages[ii] = samplerIndex;

                                // Hardware texture stage / shader sampler index to attribute index
                                m_textureAttributeIndices[samplerIndex] = ii;

                                samplerIndex++;
                            }
                            break;
                        case ShaderUniformType.SamplerCube:
                            {
                                m_numCubeTextures++;

                                // Attribute index to sampler index, what stage to bind to (below)
                                m_textureSamplerStages[ii] = samplerIndex;
                                
                                // Hardware texture stage / shader sampler index to attribute index
                                m_textureAttributeIndices[samplerIndex] = ii;

                                samplerIndex++;
                            }
                            break;
                        default: break;
                    }
                }

            }
        }


        /// <summary>
        /// Bind sce uniforms to Unity decriptive binding language
        /// </summary>
        /// <param name="program">The shader program</param>
        private void do_bindings(ShaderProgram program)
        {
        }
    }
}
