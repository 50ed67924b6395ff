/*
 * Stores the generator settings of one sound font zone in a table keyed by generator type, holding
 * either a short value or an object per type. The ranged class wraps such zones in a key- and
 * velocity-range lookup.
 */
using System;
using UnityShim;

public enum SoundFontGenerator
{
    Pan,
    InitialAttenuation,
    CoarseTune,
    FineTune,
    SampleModes,
    OverridingRootKey,
    Sample,
    Instrument,
    ReleaseVolEnv
};

public class SoundFontGenerators
{
    private System.Collections.Hashtable m_generators = new System.Collections.Hashtable();

    public const int NOT_FOUND = int.MaxValue;

    public void AddIntValue(SoundFontGenerator type, short value)
    {
        // Integers and objects share one table, so a type already holding either is refused; the
        // first value wins and the duplicate is only logged.
        if (m_generators.Contains(type)) {
            Debug.LogError("Zone already contains an entry for generator: " + type.ToString());
            return;
        }
        m_generators.Add(type, value);
    }

    // This returns the value of the given type, otherwise returns NOT_FOUND as the error code.
    public int GetIntValue(SoundFontGenerator type)
    {
        int rv = NOT_FOUND;
        if (m_generators.Contains(type)) {
            // Unboxed as short, then widened; since every short lies far below int.MaxValue,
            // NOT_FOUND cannot clash with a stored value.
            rv = (short)m_generators[type];
        }
        return rv;
    }

    public void AddObject(SoundFontGenerator type, System.Object obj)
    {
        if (m_generators.Contains(type)) {
            Debug.LogError("Zone already contains an object for generator: " + type.ToString());
            return;
        }
        m_generators.Add(type, obj);
    }

    public System.Object GetObject(SoundFontGenerator type)
    {
        System.Object obj = null;
        if (m_generators.Contains(type)) {
            obj = m_generators[type];
        }
        return obj;
    }
}

public class SoundFontRangedGenerators : MidiRangedLookup<SoundFontGenerators>
{
    public void AddIntGenerator(SoundFontGenerator type, short value, KeyRange keyRange, VelocityRange velRange)
    {

    }
}
