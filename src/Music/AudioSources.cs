/*
 * Keeps every sound started through Play so they can be halted together; Stop halts and forgets
 * them all, while StopLooping halts only looping sounds.
 */
using System.Collections.Generic;
using UnityShim;
using SoundEnginePSM;

public class AudioSources {
    private List<SoundSource> m_sources = new List<SoundSource>();

    public int Count {
        get { return m_sources.Count; }
    }

    public void Stop() {
        foreach (SoundSource source in m_sources) {
            source.Stop();
        }
        // Clearing after stopping drops Count to zero; StopLooping leaves the list intact.
        m_sources.Clear();
    }

	public void StopLooping() {
		foreach (SoundSource source in m_sources) {
			if (source.loop) {
				source.Stop();
			}
		}
	}

    public void Play(SoundClip clip, float pitch, float volume, float pan, bool needLoop, float releaseTime) {
        SoundSource source = TheAudioManager.instance.PlayNote(clip, pitch, volume, pan, needLoop);
        m_sources.Add(source);
    }
}
