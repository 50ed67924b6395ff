/*
 * Hands out Material instances built from a base material per name, sharing one instance per
 * (material name, textures) pair with a reference count. Base materials come from
 * Material_implementations, which loads a vertex and fragment shader pair and sets blending; the
 * indexer creates them lazily, and Init preloads every MaterialName. GetMaterial first looks in
 * the usage table; otherwise it swaps in an opaque variant when no texture blends, checks the
 * texture count, copies the base and records the copy. ReleaseMaterial decrements the count and
 * drops the entry at zero, and Term shuts down the shaders of the base materials.
 */
using System;
using System.Collections.Generic;
using UnityShim;
using BlendFuncMode = Sce.PlayStation.Core.Graphics.BlendFuncMode;
using BlendFuncFactor = Sce.PlayStation.Core.Graphics.BlendFuncFactor;

public class MaterialLibrary
{
	private static MaterialLibrary ms_instance;
	private Dictionary<MaterialName, Material> m_library;
	Dictionary<MaterialUsage, MaterialUse> m_usageDictionary = new Dictionary<MaterialUsage, MaterialUse>();
	
	/// <summary>
	/// Creates and caches a base material the first time a name is asked for.
	/// </summary>
	private Material this[MaterialName name]
	{
		get
		{
			if(m_library.ContainsKey(name))
			{
				return m_library[name];
			}
			else
			{
				Material m = Material_implementations.CreateMaterial(name);
				m_library[name] = m;
				return m;
			}
		}
	}
	
	/// <summary>
	/// Double-checked lock, so concurrent first calls build a single instance.
	/// </summary>
	public static MaterialLibrary Instance
	{
		get
		{
			if(ms_instance == null)
			{
				lock(typeof(MaterialLibrary))
				{
					if(ms_instance == null)
					{
						ms_instance = new MaterialLibrary();
					}
				}
			}
			return ms_instance;
			
		}
	}
	
	private MaterialLibrary()
	{
		m_library = new Dictionary<MaterialName, Material>();
	}
	
	public static void Init()
	{
		Instance.LoadUnloaded();
		// ensure singleton is ready to go.
		GC.KeepAlive(Instance);
	}
	
	void LoadUnloaded()
	{
		do_unloaded_load();
	}
	
	void do_unloaded_load()
	{
		// Fills in every MaterialName not yet built, so later lookups don't load shaders.
		foreach(MaterialName name in Enum.GetValues(typeof(MaterialName)))
		{
			if(!m_library.ContainsKey(name))
			{
				m_library[name] = Material_implementations.CreateMaterial(name);
			}
		}
	}
	
	public void Term()
	{
		Debug.Log("Terminate: Material library");
		foreach(KeyValuePair<MaterialName, Material> kvp in m_library)
		{
			if(kvp.Value != null)
			{
				Shader shader = kvp.Value.shader;
				if(shader != null)
				{
					shader.Term();
				}
			}
		}
	}
	
	public Material GetMaterial(MaterialName type, params Texture[] textures)
	{
		return GetMaterial(type, false, textures);
	}
	
	/// <summary>
	/// With newInstance true the shared table is neither read nor written, so the caller gets a
	/// private copy whose use is not counted.
	/// </summary>
	public Material GetMaterial(MaterialName type, bool newInstance, params Texture[] textures)
	{
		Material material = null;
		
		// Two keys are equal when the name matches and the textures match by name in order, so
		// distinct Texture objects with the same name share one material.
		MaterialUsage matUse = new MaterialUsage(type, textures);
		if(!newInstance && m_usageDictionary.ContainsKey(matUse))
		{
			MaterialUse material_use = m_usageDictionary[matUse];
			material = material_use.material;
			material_use.refCount++;
			if(textures != null && textures.Length > 0 && textures[0] != null)
			{
				Debug.Log(string.Format("MaterialLibrary: Reusing material {0}, with 1st texture {1}", type.ToString(), textures[0].name));
			}
		}
		else
		{
			// Only non-alphablend textures can use opaque mode.
			MaterialName actualMaterialType = type;
			// For example, TextureBlendThreshold with all opaque or null textures is built from
			// the Blit base, which has blending off.
			if(all_opaque(textures))
			{
				actualMaterialType = get_opaque_version(type);
			}
			Material baseMaterial = this[actualMaterialType];
			
			// The number of textures must equal the base's textureCount, and a null array counts
			// as zero.
			if(textures != null && textures.Length != baseMaterial.textureCount
			   || textures == null && baseMaterial.textureCount != 0)
			{
				throw new InvalidOperationException(string.Format("MaterialLibrary: Incorrect number of textures specified {1}/{2} for material {0}", type.ToString(), (textures != null ? textures.Length : 0), baseMaterial.textureCount));
			}
			// Callers get this copy; the base stays unchanged in m_library.
			material = new Material(baseMaterial);
			if(!newInstance)
			{
				m_usageDictionary.Add(matUse, new MaterialUse(material));
			}
			
			if(textures != null && textures.Length > 0)
			{
				for(int i=0;i<textures.Length;++i)
				{
					material.SetTexture(i, textures[i]);
				}
				Debug.Log(string.Format("MaterialLibrary: Creating material {0}, Actually {1}, with 1st texture {2}",
				                        type.ToString(),
				                        actualMaterialType.ToString(),
				        					(textures != null && textures[0] != null ? textures[0].name : "UNTEXTURED")));
			}
			else
			{
				Debug.Log(string.Format("MaterialLibrary: Creating material {0}, Actually {1}, UNTEXTURED",
				                        type.ToString(),
				                        actualMaterialType.ToString()));
			}
		}
		return material;
	}
	
	public void ReleaseMaterial(MaterialName type, params Texture[] textures)
	{
		MaterialUsage matUse = new MaterialUsage(type, textures);
		// The key must have been registered by GetMaterial without newInstance, and the lookup
		// uses the same name-based equality.
		MaterialUse material_use = m_usageDictionary[matUse];
		if(material_use.refCount <= 0)
		{
			throw new InvalidOperationException("Too many releases on material");
		}
		material_use.refCount--;
		// At zero the entry is removed, so the next GetMaterial for this pair builds a fresh copy.
		if(material_use.refCount <= 0)
		{
			m_usageDictionary.Remove(matUse);
			Debug.Log(string.Format("MaterialLibrary: Retiring material {0}, with 1st texture {1}",
					type.ToString(),
					(textures != null && textures.Length > 0 && textures[0] != null ? textures[0].name : "UNTEXTURED")));
		}
		// material is garbage collected when refcount 0. More reliable than C# GC.
		
	}
	
	/// <summary>
	/// Returns false as soon as one non-null texture is not opaque; a null array or null entries
	/// count as opaque.
	/// </summary>
	private bool all_opaque(Texture[] textures)
	{
		if(textures == null)
		{
			// a material with no textures can also be considered opaque to textures;
			return true;
		}
		bool allOpaque = true;
		foreach(Texture t in textures)
		{
			// Since the texture being null results in sampling 0.5,0.5,0.5,0.5, we can leave it opaque
			if(t != null && false == t.opaque)
			{
				allOpaque = false;
				break;
			}
		}
		return allOpaque;
	}
	
	/// <summary>
	/// Only TextureBlendThreshold has an opaque variant; any other name maps to itself.
	/// </summary>
	private MaterialName get_opaque_version(MaterialName type)
	{
		MaterialName result = type;
		switch(type)
		{
		case MaterialName.TextureBlendThreshold:
			result = MaterialName.Blit;
			break;
		}
		return result;
	}
	
	
	private class MaterialUsage
	{
		public MaterialName type;
		public Texture[] textures;
		
		/// <summary>
		/// XORs the name hashes of non-null textures onto the type hash, so keys whose textures
		/// share names also share a hash.
		/// </summary>
		public override int GetHashCode ()
		{
			int result = type.GetHashCode();
			if(textures != null)
			{
				foreach(Texture t in textures)
				{
					if(t != null && t.name != null)
					{
						result ^= t.name.GetHashCode();
					}
				}
			}
			return result;
		}
		
		public override bool Equals (object obj)
		{
			if(!(obj is MaterialUsage))
			{
				return false;
			}
			MaterialUsage otherUsage = (MaterialUsage)obj;
			if(type != otherUsage.type)
			{
				return false;
			}
			// A null array counts as no textures, as in GetMaterial and GetHashCode.
			if(textures == null || otherUsage.textures == null)
			{
				return (textures ?? otherUsage.textures ?? new Texture[0]).Length == 0; 
			}
			if(textures.Length != otherUsage.textures.Length)
			{
				return false;
			}
			for(int i=0;i<textures.Length;++i)
			{
				if(textures[i] == null && textures[i] != otherUsage.textures[i])
				{
					return false;
				}
				if(otherUsage.textures[i] == null && textures[i] != otherUsage.textures[i])
				{
					return false;
				}
				else if(otherUsage.textures[i] != null || textures[i] != otherUsage.textures[i])
				{
					if(!textures[i].name.Equals(otherUsage.textures[i].name))
					{
						return false;
					}
				}
			}
			return true;
		}
		
		public MaterialUsage(MaterialName type, Texture[] textures)
		{
			this.type = type;
			this.textures = textures;
		}
	}
	
	private class MaterialUse
	{
		public Material material;
		public int refCount;
		
		public MaterialUse(Material mat)
		{
			material = mat;
			// Starts at 1 for the GetMaterial call that creates it.
			refCount = 1;
		}
	}
}

static class Material_implementations
{
	internal static Material CreateMaterial(MaterialName name)
	{
		Material m = null;
		switch(name)
		{
		case MaterialName.ConstantColour:
			m = load_material("drawColour", BlendFuncMode.Add, BlendFuncFactor.One, BlendFuncFactor.Zero);
			break;
		case MaterialName.Blit:
			m = load_material("drawTexture", BlendFuncMode.Add, BlendFuncFactor.One, BlendFuncFactor.Zero);
			break;
		case MaterialName.TextureBlendThreshold:
			m = load_material("drawTextureThreshold", BlendFuncMode.Add, BlendFuncFactor.SrcAlpha, BlendFuncFactor.OneMinusSrcAlpha);
			break;
		case MaterialName.TintTextureAdditive:
			m = load_material("tintTexture", BlendFuncMode.Add, BlendFuncFactor.SrcAlpha, BlendFuncFactor.One);
			break;
		case MaterialName.TintTextureAdditiveThreshold:
			m = load_material("tintTextureThreshold", BlendFuncMode.Add, BlendFuncFactor.One, BlendFuncFactor.One);
			break;
		case MaterialName.Font:
			m = load_material("font", BlendFuncMode.Add, BlendFuncFactor.SrcAlpha, BlendFuncFactor.OneMinusSrcAlpha);
			break;
		case MaterialName.GrooveMagic:
			m = load_material("grooveMagic", BlendFuncMode.Add, BlendFuncFactor.SrcAlpha, BlendFuncFactor.OneMinusSrcAlpha);
			break;
		// Uses the same shader files and blending as GrooveMagic.
		case MaterialName.BracketMagic:
			m = load_material("grooveMagic", BlendFuncMode.Add, BlendFuncFactor.SrcAlpha, BlendFuncFactor.OneMinusSrcAlpha);
			break;
		default:
			throw new NotImplementedException("Unknown shader being instantiated on PSM");
		}
		
		return m;
	}
	
	private const string SHADER_DIRECTORY = "/Application/Shaders";
	internal static Material load_material(string prefix,
				                    BlendFuncMode blendMode,
									BlendFuncFactor srcFunc,
									BlendFuncFactor destFunc)
	{
		// Shader files are <prefix>.vsh and <prefix>.fsh under SHADER_DIRECTORY; for example
		// "font" loads font.vsh and font.fsh from /Application/Shaders.
		Material m = new Material(System.IO.Path.Combine(SHADER_DIRECTORY, prefix+".vsh"),
		                          System.IO.Path.Combine(SHADER_DIRECTORY, prefix+".fsh"));
		m.blendFuncMode = blendMode;
		m.srcBlend = srcFunc;
		m.destBlend = destFunc;
		// One/Zero blending just replaces the destination, so blending is turned off for it.
		if(srcFunc == BlendFuncFactor.One && destFunc == BlendFuncFactor.Zero)
		{
			m.blend = false;
		}
		else
		{
			m.blend = true;
		}
		return m;
	}
}
