/*
 * Loads a line-based text description of a sound font into tables of samples, instruments and
 * presets, then serves preset lookup, sample activation through the resource manager, and note
 * playback. The constructor runs ParseDescription: a bracketed header line swaps in a section
 * parser, and each section parser hands an item's lines to a builder that registers the finished
 * object when the item ends. Nested builders reach the SoundFont being built through the static
 * s_currentParse, and reach their enclosing instrument or preset builder through
 * s_instrumentBuilder or s_presetBuilder. Samples must appear before the instruments that name
 * them, and instruments before the presets that use them, because those names are resolved while
 * parsing.
 */
using System.Text.RegularExpressions;
using UnityShim;
using System;
using System.Collections;
using System.IO;
using System.Collections.Generic;

public class SoundFont {
	private string m_soundFontPrefix;

	public string soundFontPrefix {
		get {
			return m_soundFontPrefix;
		}
		set {
			this.m_soundFontPrefix = value;
		}
	}
	private SoundFont.Parser m_parser;

	/// <summary>
	/// Keyed by name. Within this class, only the static lookups that builders call during a parse
	/// read these tables.
	/// </summary>
	private Hashtable m_samples;
	private Hashtable m_instruments;

	/// <summary>
	/// Keyed by a PresetID built from each preset's bank and program. Dictionary.Add throws if two
	/// presets share the same bank and program.
	/// </summary>
	private Dictionary<PresetID, SoundPreset> m_presets;
	
	//this has to persist through a parse, during which we are creating several
	//other objects, sort of a closure requirement in another language, but hey...we only have one step left
	private static SoundFont s_currentParse;
	
	public SoundFont(byte[] descriptionFile, string soundFontPrefix) {
		// The capacity of 1000 is only an initial size; the table grows if a font has more
		// entries.
		this.m_samples = new Hashtable(1000);
		this.m_instruments = new Hashtable(1000);
		this.m_presets = new Dictionary<PresetID, SoundPreset>();
		
		this.m_soundFontPrefix = soundFontPrefix;
		
		// Parsing runs inside the constructor, so the tables are filled before the constructor
		// returns.
		this.ParseDescription(descriptionFile);
	}

	/// <summary>
	/// An unknown bank/program pair gives null rather than an exception; every caller below checks
	/// for null.
	/// </summary>
	public SoundPreset LookupPreset(PresetID presetID) {
		SoundPreset result = null;
		if (this.m_presets.ContainsKey(presetID)) {
			result = this.m_presets[presetID];
		}
		return result;
	}
	
	/// <summary>
	/// Keeps the input order and repeats duplicates, so passing the same unknown patch twice
	/// reports it twice.
	/// </summary>
	public PresetID[] GetMissingPatches(PresetID[] patches) {
		List<PresetID> missing = new List<PresetID>();
		
		foreach (PresetID patch in patches) {
			if (this.LookupPreset(patch) == null) {
				missing.Add(patch);
			}
		}
		
		return missing.ToArray();
	}
	
	/// <summary>
	/// Collects the distinct instruments of the given presets, then the distinct samples of those
	/// instruments, de-duplicating both by name. Patches with no preset and null entries are
	/// skipped. The Hashtable gives no fixed order for the result, and an empty or fully unknown
	/// input gives an empty array.
	/// </summary>
	public SampleReference[] GetSamples(PresetID[] patches) {
		Hashtable secInstruments = new Hashtable();
		foreach (PresetID preset in patches) {
			SoundPreset soundPreset = this.LookupPreset(preset);
			if (soundPreset != null) {
				Instrument[] instruments = soundPreset.GetInstruments();
				foreach (Instrument instrument in instruments) {
					if ((instrument != null) && (!secInstruments.Contains(instrument.Name))) {
						secInstruments.Add(instrument.Name, instrument);
					}
				}
			}
		}
		
		Hashtable samps = new Hashtable();
		foreach (Instrument instrument in secInstruments.Values) {
			SampleReference[] sampleRefs = instrument.GetSamples();
			foreach (SampleReference sampleRef in sampleRefs) {
				if ((sampleRef != null) && (!samps.Contains(sampleRef.Name))) {
					samps.Add(sampleRef.Name, sampleRef);
				}
			}
		}
		
		SampleReference[] result = new SampleReference[samps.Count];
		samps.Values.CopyTo(result, 0);
		return result;
	}
	
	/// <summary>
	/// For each sample used by the patches, finds its WavResource, activates it and stores its clip
	/// on the sample reference, which is what playback will use.
	/// </summary>
	public void ActivateSamples(PresetID[] patches) {
		SampleReference[] sampleRefs = this.GetSamples(patches);
		Debug.Log("SoundFont reckons we should use " + sampleRefs.Length + " samples for the patches");
		
		foreach (SampleReference sampleRef in sampleRefs) {
			// The resource name is the prefix followed directly by the sample name; no separator
			// is added.
			string name = soundFontPrefix + sampleRef.Name;
			if (TheResourceManager.instance.ContainsResource(typeof(WavResource), name)) {
				WavResource wav = TheResourceManager.instance.GetResource(typeof(WavResource), name) as WavResource;
				if (wav != null) {
					wav.Activate();
					sampleRef.Clip = wav.soundClip;
				} else {
					Debug.Log("WavResource: was not really a WavResource" + name);
				}
			} else {
				Debug.Log("Resource manager threw a wobbler on " + name);
				// A missing resource clears the clip, so that sample is left with no clip.
				sampleRef.Clip = null;
			}
		}
	}

	/// <summary>
	/// Mirrors ActivateSamples. Samples with no clip are only logged, because they were never given
	/// a clip by activation.
	/// </summary>
	public void DeActivateSamples(PresetID[] patches) {
		SampleReference[] sampleRefs = this.GetSamples(patches);
		Debug.Log("SoundFont reckons we should deactivate " + sampleRefs.Length + " samples for the patches");

		for (int i = sampleRefs.Length-1; i >=0; i--) {
			SampleReference sampleRef = sampleRefs[i];
			if (sampleRef.Clip != null) {
				string name = soundFontPrefix + sampleRef.Name;
				if (TheResourceManager.instance.ContainsResource(typeof(WavResource), name)) {
					WavResource wav = TheResourceManager.instance.GetResource(typeof(WavResource), name) as WavResource;
					if (wav != null) {
						wav.Deactivate();
						// The clip is dropped only if the resource reports it is no longer
						// instantiated after Deactivate.
						if(!wav.instantiated) {
							sampleRef.Clip = null;
						}
					} else {
						Debug.Log("WavResource: was not really a WavResource" + name);
					}
				} else {
					Debug.Log("Resource Manager did not contain WavResource: " + name);
				}
			} else {
				Debug.Log("sampRef Clip was NULL: " + sampleRef.Name);
			}
		}
	}

	/// <summary>
	/// Marks the WavResource of every sample that currently has a clip as persistant. The clip
	/// itself is left untouched.
	/// </summary>
	public void PersistSamples(PresetID[] patches) {
		SampleReference[] sampleRefs = this.GetSamples(patches);
		Debug.Log("SoundFont reckons we should persist " + sampleRefs.Length + " samples for the patches");

		for (int i = sampleRefs.Length-1; i >=0; i--) {
			SampleReference sampleRef = sampleRefs[i];
			if (sampleRef.Clip != null) {
				string name = soundFontPrefix + sampleRef.Name;
				if (TheResourceManager.instance.ContainsResource(typeof(WavResource), name)) {
					WavResource wav = TheResourceManager.instance.GetResource(typeof(WavResource), name) as WavResource;
					if (wav != null) {
						wav.persistant = true;
					} else {
						Debug.Log("WavResource: was not really a WavResource" + name);
					}
				} else {
					Debug.Log("Resource Manager did not contain WavResource: " + name);
				}
			} else {
				Debug.Log("sampRef Clip was NULL: " + sampleRef.Name);
			}
		}
	}

	/// <summary>
	/// An unknown patch is silently ignored. Otherwise the preset receives the play callback and
	/// decides which samples to play.
	/// </summary>
	public void PlayNote(PresetID patch, MidiNote note, int velocity, float volume, float pan, SampleReference.PlaySample play) {
		SoundPreset preset = this.LookupPreset(patch);
		
		if (preset != null) {
			if (TheAudioManager.instance.DebugSpam) {
				Debug.Log("SoundFont.PlayNote: "+preset.Name+" Note: "+note.ToString());
			}
			preset.PlayNote(note, velocity, volume, pan, play);
		}
	}
	
	/// <summary>
	/// Reads the bytes as text, trims each line and skips blank lines. Header lines select the
	/// section, and every other line goes to the current section parser.
	/// </summary>
	private void ParseDescription(byte[] descriptionFile) {
		// Only a log: a second parse still takes over the static slot.
		if (s_currentParse != null) {
			Debug.LogError("Attempting to parse two soundfonts simultaneously");
		}
		s_currentParse = this;
		
		// A header must be the whole trimmed line and is matched case-insensitively. For example,
		// "[Presets]" matches, but "[presets] x" does not and is passed to the current section
		// parser as an ordinary line.
		Regex parameterRegex = new Regex(@"^\[(samples|instruments|presets|info)\]$", RegexOptions.IgnoreCase);
		
		using (MemoryStream ms = new MemoryStream(descriptionFile)) {
			using (TextReader reader = new StreamReader(ms)) {
				string line;
				while((line = reader.ReadLine()) != null) {
					
					line = line.Trim();
					if (line.Length > 0) {
						bool matched = false;
						string calledString;
						// Because the pattern is anchored at both ends, at most one match is found
						// per line.
						foreach(Match m in parameterRegex.Matches(line)) {
							calledString = m.Groups[1].ToString().ToLower();
							switch(calledString) {
							case "samples":
								ChangeState(eParseState.SAMPLES);
								break;
							case "instruments":
								ChangeState(eParseState.INSTRUMENTS);
								break;
							case "presets":
								ChangeState(eParseState.PRESETS);
								break;
							case "info":
								ChangeState(eParseState.INFO);
								break;
							}
							matched = true;
						}
						if (!matched) {
							if (m_parser != null) {
                                try
                                {
                                    // Any exception from a builder is logged and ends the whole
                                    // read. This includes a bad number, an unknown key, a missing
                                    // sample or instrument name, or a duplicate table key. Items
                                    // finished before that point stay registered.
                                    m_parser.HandleLine(line);
                                } 
                                catch (Exception e)
                                {
                                    Debug.LogError( "Soundfont parse error: "+e.Message );
                                    break;
                                }
							} else {
								// A non-header line that comes before any section header stops the
								// parse.
								Debug.LogError("Soundfont parse error Invalid Line: "+line);
								break;
							}
						}
					}
				}
			}
			// Closing with NONE completes the last section parser, which registers its final open
			// item. Without this step, the last item in the file would be lost.
			this.ChangeState(eParseState.NONE);
			s_currentParse = null;
		}
	}
	
	
	/// <summary>
	/// Hashtable.Add throws on a duplicate sample name. That exception reaches the catch in
	/// ParseDescription.
	/// </summary>
	static private SampleReference AddSample(SampleReference sampleRef) {
		if (s_currentParse == null) {
			Debug.LogError("Attempting to add a sample, when not parsing - fail");
			return null;
		}
		s_currentParse.m_samples.Add (sampleRef.Name, sampleRef);
		return sampleRef;
	}
	
	/// <summary>
	/// For a name that has not been registered yet, the Hashtable indexer returns null rather than
	/// throwing.
	/// </summary>
	static private SampleReference LookupSampleReference(string sampleName) {
		SampleReference result = null;
		if (s_currentParse == null) {
			Debug.LogError("Attempting to add a sample, when not parsing - fail");
			return result;
		}
		result = s_currentParse.m_samples[sampleName] as SampleReference;
		return result;
	}
	
	static private Instrument AddInstrument(Instrument instrument) {
		if (s_currentParse == null) {
			Debug.LogError("Attempting to add a instrument, when not parsing - fail");
			return null;
		}
		s_currentParse.m_instruments.Add (instrument.Name, instrument);
		return instrument;
	}
	
	static private Instrument LookupInstrument(string name) {
		Instrument result = null;
		if (s_currentParse == null) {
			Debug.LogError("Attempting to query an instrument, when not parsing - fail");
			return result;
		}
		result = s_currentParse.m_instruments[name] as Instrument;
		return result;
	}
	
	/// <summary>
	/// The dictionary key is rebuilt from the preset's own Bank and Program, so LookupPreset must
	/// be given an equal PresetID.
	/// </summary>
	static private SoundPreset AddPreset(SoundPreset preset) {
		if (s_currentParse == null) {
			Debug.LogError("Attempting to add a preset, when not parsing - fail");
			return null;
		}
		s_currentParse.m_presets.Add(new PresetID(preset.Bank, preset.Program), preset);
		return preset;
	}
	
	
	/// <summary>
	/// The previous parser is completed before it is replaced, which flushes its open item into the
	/// tables.
	/// </summary>
	private void ChangeState(eParseState state) {
		if (m_parser != null) {
			m_parser.Complete();
			m_parser = null;
		}
		
		switch(state) {
		case eParseState.NONE:
			m_parser = null;
			break;
		case eParseState.SAMPLES:
			m_parser = new SamplesParser();
			break;
		case eParseState.INSTRUMENTS:
			m_parser = new InstrumentsParser();
			break;
		case eParseState.PRESETS:
			m_parser = new PresetsParser();
			break;
		case eParseState.INFO:
			m_parser = new InfoParser();
			break;
		}
	}
	
	private enum eParseState {
		NONE,
		SAMPLES,
		INSTRUMENTS,
		PRESETS,
		INFO
	}
	
	/// <summary>
	/// Contract for section and item parsers: HandleLine is called once per line, then Complete is
	/// called once when the section or item ends.
	/// </summary>
	private abstract class Parser {
		public abstract void HandleLine(string line);
		
		public virtual void Complete() {}
	}
	
	/// <summary>
	/// Requires a non-empty name. The base HandleLine accepts lines and does nothing with them.
	/// </summary>
	private abstract class Builder : Parser {
		private string m_itemName;
		
		public string ItemName { get { return m_itemName; } }
		
		public override void HandleLine(string line) {}

		public Builder(string itemName) {
			if (itemName.Length > 0) {
				this.m_itemName = itemName;
			} else {
				throw new Exception("Builder attempted to be constructed with empty name");
			}
		}
	}
	
	/// <summary>
	/// Collects the key=value lines of one sample and registers a SampleReference on Complete.
	/// </summary>
	private class SampleBuilder : Builder {
		int m_sampleRate;
		int m_key;
		sbyte m_finetune;
		int m_type;
		string m_link;
		
		Regex m_paramRegex = new Regex(@"^(SampleRate|Key|FineTune|Type|Link)=(.+)$", RegexOptions.IgnoreCase);
		
		public SampleBuilder(string itemName) : base (itemName) {
			this.Reset();
		}
		
		/// <summary>
		/// Defaults used for any key that the item does not set.
		/// </summary>
		private void Reset() {
			this.m_sampleRate = 44100;
			this.m_key = 60;
			this.m_finetune = 0;
			this.m_type = 1;
			this.m_link = "";
		}
		
		public override void Complete() {
			if (ItemName.Length == 0) {
				Debug.LogError("Invalid Sample name - fail");
			} else {
				SampleReference sampleRef = AddSample( new SampleReference(ItemName, m_sampleRate, m_key, m_finetune, m_type));
					
				// The link target must already be registered, so it has to appear earlier in the
				// file. An unknown target name is skipped silently. The earlier sample is the one
				// whose Link receives the new sample.
				if (m_link != "") {
					SampleReference linkedSampleRef = LookupSampleReference(m_link);
					if (linkedSampleRef != null) {
						linkedSampleRef.Link(sampleRef);
					}
				}
				Reset();
			}
		}
		
		/// <summary>
		/// Keys are case-insensitive, and the value is the rest of the line. A line that matches
		/// none of the keys throws. Convert throws on text that is not numeric.
		/// </summary>
		public override void HandleLine(string line) {
			Match m = m_paramRegex.Match(line);
			if(m.Success) {
				string calledString;
				calledString = m.Groups[1].ToString().ToLower();
				switch(calledString) {
				case "samplerate":
					m_sampleRate = Convert.ToInt32(m.Groups[2].ToString());
					break;
				case "key":
					// The value is parsed as a byte (0–255) and reinterpreted as sbyte. For
					// example, 200 becomes -56 before it is stored in the int.
					m_key = (sbyte)Convert.ToByte(m.Groups[2].ToString());
					break;
				case "finetune":
					m_finetune = (sbyte)Convert.ToByte(m.Groups[2].ToString());
					break;
				case "type":
					m_type = Convert.ToInt32(m.Groups[2].ToString());
					break;
				case "link":
					m_link = m.Groups[2].ToString();
					break;
				}
			} else {
				throw new Exception("Sample Parse Error: "+line);
			}
		}
	}
	
	/// <summary>
	/// Builds one instrument from its zones. A "Sample=name" line opens a sample zone, and a bare
	/// "GlobalZone" line opens the global zone. Other lines go to whichever zone builder is open.
	/// </summary>
	private class InstrumentBuilder : Builder {
		InstrumentParametersBuilder m_parametersBuilder;
		SoundFontGenerators m_globalZone;
		
		Regex m_sampleRegex = new Regex(@"^(Sample)=(.+)$", RegexOptions.IgnoreCase);
		SoundFontRangedGenerators m_rangedZones = new SoundFontRangedGenerators();
		
		/// <summary>
		/// Set while a zone builder is open, so that the zone builder's Complete can reach this
		/// instrument through the static helpers below.
		/// </summary>
		private static InstrumentBuilder s_instrumentBuilder;

		public InstrumentBuilder(string itemName) : base (itemName) {
			this.Reset();
		}
		
		private void Reset() {
			this.m_globalZone = null;
		}
		
		/// <summary>
		/// The open zone is completed first, so its zone is already in m_rangedZones when the
		/// Instrument is constructed.
		/// </summary>
		public override void Complete () {
			if (this.m_parametersBuilder != null) {
				this.m_parametersBuilder.Complete();
				s_instrumentBuilder = null;
				this.m_parametersBuilder = null;
			}
			if (ItemName.Length == 0) {
				Debug.LogError("Invalid Sample name - fail");
			}
			
			AddInstrument( new Instrument(ItemName, this.m_rangedZones, this.m_globalZone));
			Reset();
		}
		
		public override void HandleLine(string line) {
			// Every Sample= line closes the previous zone before opening a new one.
			Match m = m_sampleRegex.Match(line);
			if(m.Success) {
				if (this.m_parametersBuilder != null) {
					this.m_parametersBuilder.Complete();
					s_instrumentBuilder = null;
					this.m_parametersBuilder = null;
				}
				
				string calledString = m.Groups[1].ToString().ToLower();
				if (calledString == "sample") {
					// The constructor throws if no sample of that name has been registered yet.
					this.m_parametersBuilder = new SampleRangeBuilder(m.Groups[2].ToString());
					s_instrumentBuilder = this;
				}
				
				calledString = m.Groups[1].ToString().ToLower();
				switch(calledString) {
				case "sample":
				case "globalzone":
					break;
				default:
					throw new Exception("Unexpected Section identifier in Instrument Parse: "+line);
				}
			} else {
				// The GlobalZone marker must be the whole line; case is ignored.
				if (line.ToLower() == "globalzone") {
					if (this.m_parametersBuilder != null) {
						this.m_parametersBuilder.Complete();
						this.m_parametersBuilder = null;
						s_instrumentBuilder = null;
					}
					this.m_parametersBuilder = new GlobalZoneBuilder();
					s_instrumentBuilder = this;
				} else {
					if (this.m_parametersBuilder != null) {
						this.m_parametersBuilder.HandleLine(line);
					} else {
						throw new Exception("Instrument Parse Error: "+line);
					}
				}
			}
		}
		
		static private void AddSampleZone(SoundFontGenerators zone, KeyRange keyRange, VelocityRange velRange) {
			if (s_instrumentBuilder == null) {
				throw new Exception("NULL Instrument builder!");
			}
			s_instrumentBuilder.m_rangedZones.Add(zone, keyRange, velRange);
		}
		
		static private void SetGlobalZone(SoundFontGenerators zone) {
			if (s_instrumentBuilder == null) {
				throw new Exception("NULL Instrument builder!");
			}
			// A second global zone is logged and then replaces the first one.
			if (s_instrumentBuilder.m_globalZone != null) {
				Debug.LogError("Attempting to set instrument's global parameters twice");
			}
			s_instrumentBuilder.m_globalZone = zone;
		}
		
		/// <summary>
		/// Parses one zone's lines into key and velocity bounds plus a SoundFontGenerators set.
		/// </summary>
		private class InstrumentParametersBuilder : Builder {
			int m_lowKey;
			int m_highKey;
			int m_lowVelocity;
			int m_highVelocity;
			
			SoundFontGenerators m_zone;
			
			/// <summary>
			/// Z_ and GZ_ prefixes are handled alike. Group 2 is the parameter name up to '=', and
			/// group 3 is the value.
			/// </summary>
			Regex m_rangeRegex = new Regex(@"^(Z_|GZ_)([^\s=]+)=(.+)$", RegexOptions.IgnoreCase);

			public int LowKey { get { return m_lowKey; } }
			public int HighKey { get { return m_highKey; } }
			public int LowVelocity { get { return m_lowVelocity; } }
			public int HighVelocity { get { return m_highVelocity; } }
			public SoundFontGenerators Zone { get { return m_zone; } }
			
			public InstrumentParametersBuilder(string itemName) : base (itemName)  {
				this.Reset();
			}
			
			protected void Reset() {
				// -1 marks a bound the zone did not set, and it is passed unchanged to KeyRange or
				// VelocityRange.
				this.m_lowKey = -1;
				this.m_highKey = -1;
				this.m_lowVelocity = -1;
				this.m_highVelocity = -1;			
				this.m_zone = new SoundFontGenerators();
			}
			
			public override void HandleLine(string line) {
				Match m = m_rangeRegex.Match(line);
				if(m.Success) {
					switch(m.Groups[2].ToString().ToLower()) {
					case "lowkey":
						this.m_lowKey  = Convert.ToInt32(m.Groups[3].ToString());
						break;
					case "highkey":
						this.m_highKey = Convert.ToInt32(m.Groups[3].ToString());
						break;
					case "lowvelocity":
						this.m_lowVelocity = Convert.ToInt32(m.Groups[3].ToString());
						break;
					case "highvelocity":
						this.m_highVelocity = Convert.ToInt32(m.Groups[3].ToString());
						break;
					case "pan":
						// Values are parsed as unsigned 16-bit and reinterpreted as short. So a
						// negative amount must be written in unsigned form: "65535" is stored as
						// -1, and "-1" throws.
						this.m_zone.AddIntValue(SoundFontGenerator.Pan, (short)Convert.ToUInt16(m.Groups[3].ToString()));
						break;
					case "coarsetune":
						this.m_zone.AddIntValue(SoundFontGenerator.CoarseTune, (short)Convert.ToUInt16(m.Groups[3].ToString()));
						break;
					case "finetune":
						this.m_zone.AddIntValue(SoundFontGenerator.FineTune, (short)Convert.ToUInt16(m.Groups[3].ToString()));
						break;
					case "samplemodes":
						this.m_zone.AddIntValue(SoundFontGenerator.SampleModes, (short)Convert.ToUInt16(m.Groups[3].ToString()));
						break;
					case "overridingrootkey":
						// Parsed as a byte and reinterpreted as sbyte, so for example 255 is
						// stored as -1.
						this.m_zone.AddIntValue(SoundFontGenerator.OverridingRootKey, (sbyte)Convert.ToByte(m.Groups[3].ToString()));
						break;
					case "initialattenuation":
						this.m_zone.AddIntValue(SoundFontGenerator.InitialAttenuation, (short)Convert.ToUInt16(m.Groups[3].ToString()));
						break;
					case "releasevolenv":
						this.m_zone.AddIntValue(SoundFontGenerator.ReleaseVolEnv, (short)Convert.ToUInt16(m.Groups[3].ToString()));
						break;
					case "startaddrsoffset":
					case "endaddrsoffset":
					case "startloopaddrsoffset":
					case "endloopaddrsoffset":
					case "startaddrscoarseoffset":
					case "modlfotopitch":
					case "viblfotopitch":
					case "modenvtopitch":
					case "initialfilterfc":
					case "initialfilterq":
					case "modlfotofilterfc":
					case "modenvtofilterfc":
					case "endaddrscoarseoffset":
					case "modlfotovolume":
					case "choruseffectssend":
					case "reverbeffectssend":
					case "delaymodlfo":
					case "freqmodlfo":
					case "delayviblfo":
					case "freqviblfo":
					case "delaymodenv":
					case "attackmodenv":
					case "holdmodenv":
					case "decaymodenv":
					case "sustainmodenv":
					case "releasemodenv":
					case "keynumtomodenvhold":
					case "keynumtomodenvdecay":
					case "delayvolenv":
					case "attackvolenv":
					case "holdvolenv":
					case "decayvolenv":
					case "sustainvolenv":
					case "keynumtovolenvhold":
					case "keynumtovolenvdecay":
					case "keyrange":
					case "velrange":
					case "startloopaddrscoarseoffset":
					case "keynum":
					case "velocity":
					case "endloopaddrscoarseoffset":
					case "scaletuning":
					case "exclusiveclass":
					case "modulator":
						//these parameters are ignored
						break;
					default:
						// Any parameter whose name begins with "unused" is accepted and dropped.
						// Any other unknown name throws and stops the parse.
						if (m.Groups[2].ToString().ToLower().StartsWith("unused")) {
						} else {
							throw new Exception("Unhandled parameter in Sample Range: "+line);
						}
						break;
					}
				} else {
					throw new Exception("Sample Range Parse Error: "+line);
				}
			}
		}
		
		/// <summary>
		/// Uses a fixed name only because Builder rejects empty names.
		/// </summary>
		private class GlobalZoneBuilder : InstrumentParametersBuilder {
			public GlobalZoneBuilder() : base("GLOBAL_ZONE") {}
			
			/// <summary>
			/// Only the generator set is used; the global zone's key and velocity bounds are
			/// ignored.
			/// </summary>
			public override void Complete() {
				SetGlobalZone(this.Zone);
				Reset();
			}
		}
		
		/// <summary>
		/// Resolves its sample at construction, so a zone that names an unknown sample fails as
		/// soon as its Sample= line is read.
		/// </summary>
		private class SampleRangeBuilder : InstrumentParametersBuilder {
			SampleReference m_sampleReference;
			
			public SampleRangeBuilder(string itemName) : base(itemName) {
				this.m_sampleReference = LookupSampleReference(itemName);
				
				if (this.m_sampleReference == null) {
					throw new Exception("Unable to find sample matching '" + itemName + "'");
				}
			}
			
			public override void Complete() {
				// The sample is attached as a generator object, so the stored zone carries its own
				// sample reference.
				this.Zone.AddObject(SoundFontGenerator.Sample, m_sampleReference);
				AddSampleZone( this.Zone, new KeyRange(this.LowKey, this.HighKey), new VelocityRange(this.LowVelocity, this.HighVelocity) );
				this.Reset();
			}
		}
	}
	
	/// <summary>
	/// Builds one preset from Bank, Program, instrument layers and an optional global layer. Bank
	/// and program stay -1 if they are never given.
	/// </summary>
	private class PresetBuilder : Builder {
		int m_bank = -1;
		int m_program = -1;
		
		PresetParamsBuilder m_presetParamsBuilder;
		
		Regex m_presetRegex = new Regex(@"^(Bank|Program|Instrument)=(.+)$", RegexOptions.IgnoreCase);
		SoundFontRangedGenerators m_rangedZones = new SoundFontRangedGenerators();
		
		SoundFontGenerators m_globalZone;
		
		static private PresetBuilder s_presetBuilder;

		public PresetBuilder(string itemName) : base (itemName) {
			this.Reset();
		}
		
		private void Reset() {
			this.m_bank = -1;
			this.m_program = -1;
		}
		
		/// <summary>
		/// The open layer is flushed first, so the layer is in m_rangedZones before the SoundPreset
		/// is built and registered.
		/// </summary>
		public override void Complete () {
			if (this.m_presetParamsBuilder != null) {
				this.m_presetParamsBuilder.Complete();
				s_presetBuilder = null;
				this.m_presetParamsBuilder = null;
			}
			AddPreset( new SoundPreset(ItemName, this.m_bank, this.m_program, this.m_rangedZones, this.m_globalZone) );
			Reset();
		}
		
		public override void HandleLine(string line) {
			Match m = m_presetRegex.Match(line);
			if(m.Success) {
				// Any Bank, Program or Instrument line closes the open layer. A Bank or Program
				// line after a layer therefore ends that layer instead of being passed to it.
				if (this.m_presetParamsBuilder != null) {
					this.m_presetParamsBuilder.Complete();
					s_presetBuilder = null;
					this.m_presetParamsBuilder = null;
				}
				switch(m.Groups[1].ToString().ToLower()) {
				case "bank":
					this.m_bank = Convert.ToInt32(m.Groups[2].ToString());
					break;
				case "program":
					this.m_program = Convert.ToInt32(m.Groups[2].ToString());
					break;
				case "instrument":
					// The constructor throws if the instrument has not been registered earlier in
					// the file.
					this.m_presetParamsBuilder = new InstrumentParamsBuilder(m.Groups[2].ToString());
					s_presetBuilder = this;
					break;
				default:
					throw new Exception("Unexpected Section identifier in Instrument Parse: "+line);
				}
			} else {
				// The GlobalLayer marker must be the whole line; case is ignored.
				if (line.ToLower() == "globallayer") {
					if (this.m_presetParamsBuilder != null) {
						this.m_presetParamsBuilder.Complete();
						this.m_presetParamsBuilder = null;
						s_presetBuilder = null;
					}
					this.m_presetParamsBuilder = new GlobalLayerParamsBuilder();
					s_presetBuilder = this;
				} else {
					if (this.m_presetParamsBuilder != null) {
						this.m_presetParamsBuilder.HandleLine(line);
					} else {
						throw new Exception("Preset Parse Error: "+line);
					}
				}
			}
		}
		
		static private void AddInstrumentParams(SoundFontGenerators zone, KeyRange keyRange, VelocityRange velRange) {
			if (s_presetBuilder == null) {
				throw new Exception("NULL Preset builder!");
			}
			s_presetBuilder.m_rangedZones.Add(zone, keyRange, velRange);
		}
		
		static private void AddGlobalLayerParams(SoundFontGenerators zone) {
			if (s_presetBuilder == null) {
				throw new Exception("NULL Preset builder!");
			}
			// A second global layer is logged and then replaces the first one.
			if (s_presetBuilder.m_globalZone != null) {
				Debug.LogError("Attempt to set global params twice for the same SoundPreset");
			}
			s_presetBuilder.m_globalZone = zone;
		}

		/// <summary>
		/// Same scheme as InstrumentParametersBuilder, but with L_/GL_ prefixes and a smaller set
		/// of stored generators.
		/// </summary>
		private class PresetParamsBuilder : Builder {
			int m_lowKey;
			int m_highKey; 
			int m_lowVelocity; 
			int m_highVelocity;
			SoundFontGenerators m_zone;
			
			Regex m_rangeRegex = new Regex(@"^(L_|GL_)([^\s=]+)=(.+)$", RegexOptions.IgnoreCase);
			
			public int LowKey { get { return m_lowKey; } }
			public int HighKey { get { return m_highKey; } }
			public int LowVelocity { get { return m_lowVelocity; } }
			public int HighVelocity { get { return m_highVelocity; } }
			public SoundFontGenerators Zone { get { return m_zone; } }
			
			public PresetParamsBuilder(string itemName) : base (itemName) {
				this.Reset();
			}
			
			protected void Reset() {
				// Unset bounds default to the full 0–127 range, unlike instrument zones, which use
				// -1.
				this.m_lowKey = 0;
				this.m_highKey = 127;
				this.m_lowVelocity = 0;
				this.m_highVelocity = 127;			
				this.m_zone = new SoundFontGenerators();
			}
			
			public override void HandleLine(string line) {
				Match m = m_rangeRegex.Match(line);
				if(m.Success) {
					switch(m.Groups[2].ToString().ToLower()) {
						case "lowkey":
							this.m_lowKey  = Convert.ToInt32(m.Groups[3].ToString());
							break;
						case "highkey":
							this.m_highKey = Convert.ToInt32(m.Groups[3].ToString());
							break;
						case "lowvelocity":
							this.m_lowVelocity = Convert.ToInt32(m.Groups[3].ToString());
							break;
						case "highvelocity":
							this.m_highVelocity = Convert.ToInt32(m.Groups[3].ToString());
							break;
						case "pan":
							this.m_zone.AddIntValue(SoundFontGenerator.Pan, (short)Convert.ToUInt16(m.Groups[3].ToString()));
							break;
						case "coarsetune":
							this.m_zone.AddIntValue(SoundFontGenerator.CoarseTune, (short)Convert.ToUInt16(m.Groups[3].ToString()));
							break;
						case "finetune":
							this.m_zone.AddIntValue(SoundFontGenerator.FineTune, (short)Convert.ToUInt16(m.Groups[3].ToString()));
							break;
						case "initialattenuation":
							this.m_zone.AddIntValue(SoundFontGenerator.InitialAttenuation, (short)Convert.ToUInt16(m.Groups[3].ToString()));
							break;
						case "releasevolenv":
							this.m_zone.AddIntValue(SoundFontGenerator.ReleaseVolEnv, (short)Convert.ToUInt16(m.Groups[3].ToString()));
							break;
						case "modlfotopitch":
						case "viblfotopitch":
						case "modenvtopitch":
						case "initialfilterfc":
						case "initialfilterq":
						case "modlfotofilterfc":
						case "modenvtofilterfc":
						case "modlfotovolume":
						case "choruseffectssend":
						case "reverbeffectssend":
						case "delaymodlfo":
						case "freqmodlfo":
						case "delayviblfo":
						case "freqviblfo":
						case "delaymodenv":
						case "attackmodenv":
						case "holdmodenv":
						case "decaymodenv":
						case "sustainmodenv":
						case "releasemodenv":
						case "keynumtomodenvhold":
						case "keynumtomodenvdecay":
						case "delayvolenv":
						case "attackvolenv":
						case "holdvolenv":
						case "decayvolenv":
						case "sustainvolenv":
						case "keynumtovolenvhold":
						case "keynumtovolenvdecay":
						case "keyrange":
						case "velrange":
						case "scaletuning":
						case "modulator":
							//these parameters are ignored
							break;
						default:
							// A parameter whose name begins with "unused" is accepted and dropped.
							// Any other unknown name throws and stops the parse.
							if (m.Groups[2].ToString().ToLower().StartsWith("unused")) {
							} else {
								throw new Exception("Unhandled parameter in Sample Range: "+line);
							}
							break;
					}
				} else {
					throw new Exception("Preset Range Parse Error: "+line);
				}
			}
		}
		
		/// <summary>
		/// Resolves its instrument by name at construction and attaches it as a generator object on
		/// Complete.
		/// </summary>
		private class InstrumentParamsBuilder : PresetParamsBuilder {
			
			Instrument m_instrument;
			
			public InstrumentParamsBuilder(string itemName) : base(itemName) {
				this.m_instrument = LookupInstrument(itemName);
				
				if (this.m_instrument == null) {
					throw new Exception("Unable to find instrument: "+itemName);
				}
			}
			
			
			public override void Complete() {
				this.Zone.AddObject(SoundFontGenerator.Instrument, m_instrument);
				AddInstrumentParams( this.Zone, new KeyRange(this.LowKey, this.HighKey), new VelocityRange(this.LowVelocity, this.HighVelocity) );
				this.Reset();
			}
		}
		
		private class GlobalLayerParamsBuilder : PresetParamsBuilder {
			public GlobalLayerParamsBuilder() : base("GLOBAL_LAYER") {}
			
			public override void Complete() {
				AddGlobalLayerParams(this.Zone);
				Reset();
			}
		}
	}
	
	/// <summary>
	/// Splits a section into items. Each line matching ItemBeginRegex closes the current builder
	/// and starts a new one named by group 2. Every other line goes to the current builder.
	/// </summary>
	private abstract class ItemParser : Parser {
		Builder m_builder;
		
		public abstract Regex ItemBeginRegex { get; }
		public abstract Builder CreateBuilder(string itemName);
		
		public override void HandleLine(string line) {
			Match m = this.ItemBeginRegex.Match(line);
			if(m.Success) {
				if (this.m_builder != null) {
					// Cleared first, so an item whose Complete fails (a duplicate key) is not
					// completed again when the section ends.
					Builder builder = this.m_builder;
					this.m_builder = null;
					builder.Complete();
				}
				// An item-start line with nothing after '=' throws instead of creating a builder.
				if (m.Groups[2].ToString().Length > 0) {
					this.m_builder = CreateBuilder(m.Groups[2].ToString());
				} else {
					throw new Exception("ItemParser requested empty builder:"+line);
				}
			} else {
				if (this.m_builder != null) {
					this.m_builder.HandleLine(line);
				} else {
					// A line that comes before the first item start of a section throws.
					throw new Exception("Item parser found invalid line: "+line);
				}
			}
		}
		
		/// <summary>
		/// Flushes the last item of the section, which ChangeState triggers when the next header
		/// appears or the file ends.
		/// </summary>
		public override void Complete() {
			if (this.m_builder != null) {
				this.m_builder.Complete();
				this.m_builder = null;
			}
			base.Complete();
		}
	}
	
	private class SamplesParser : ItemParser {
		/// <summary>
		/// The name pattern is not anchored at the end, so the item name is the whole rest of the
		/// trimmed line.
		/// </summary>
		Regex sampleNameRegex = new Regex(@"^(SampleName)=(.*)", RegexOptions.IgnoreCase);
		
		public override Regex ItemBeginRegex { get { return sampleNameRegex; } }
		
		public override Builder CreateBuilder(string itemName) {
			return new SampleBuilder(itemName);
		}
	}
	
	private class InstrumentsParser : ItemParser {
		Regex instrumentNameRegex = new Regex(@"^(InstrumentName)=(.*)", RegexOptions.IgnoreCase);
		
		public override Regex ItemBeginRegex { get { return instrumentNameRegex; } }
		
		public override Builder CreateBuilder(string itemName) {
			return new InstrumentBuilder(itemName);
		}
	}
	
	private class PresetsParser : ItemParser {
		Regex presetNameRegex = new Regex(@"^(PresetName)=(.*)", RegexOptions.IgnoreCase);
		
		public override Regex ItemBeginRegex { get { return presetNameRegex; } }
		
		public override Builder CreateBuilder(string itemName) {
			return new PresetBuilder(itemName);
		}
	}
	
	/// <summary>
	/// Lines in the info section are accepted and ignored.
	/// </summary>
	private class InfoParser : Parser {
		public override void HandleLine(string line) {}
	}
}
