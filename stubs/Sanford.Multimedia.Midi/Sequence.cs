// Stand-in for the Sanford MIDI library (written from the game's callers; file parsing by
// NAudio.Midi). The sequence/track/event model and the MIDI file loader.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using NAudio.Midi;

namespace Sanford.Multimedia.Midi
{
    /// <summary>A MIDI message placed at an absolute tick in a track, linked to its neighbours.</summary>
    public sealed class MidiEvent
    {
        internal MidiEvent(int absoluteTicks, IMidiMessage message)
        {
            AbsoluteTicks = absoluteTicks;
            MidiMessage = message;
        }

        public int AbsoluteTicks { get; internal set; }
        public IMidiMessage MidiMessage { get; }
        public MidiEvent Next { get; internal set; }
        public MidiEvent Previous { get; internal set; }
    }

    /// <summary>
    /// Events in tick order, always closed by an end-of-track event: it is counted in Count, is
    /// the last index of GetMidiEvent, and sits at Length. It is not linked as the Next of the last
    /// real event (whose Next is null); its Previous is the last real event.
    /// </summary>
    public sealed class Track
    {
        private readonly List<MidiEvent> m_events = new List<MidiEvent>();
        private readonly MidiEvent m_endOfTrack =
            new MidiEvent(0, new MetaMessage(MetaType.EndOfTrack, new byte[0]));
        private int m_endOfTrackOffset;

        /// <summary>Real events plus the end-of-track event.</summary>
        public int Count { get { return m_events.Count + 1; } }

        /// <summary>Tick of the last real event (0 when there is none) plus EndOfTrackOffset.</summary>
        public int Length { get { return LastTicks + m_endOfTrackOffset; } }

        /// <summary>Ticks from the last real event to the end of the track.</summary>
        public int EndOfTrackOffset
        {
            get { return m_endOfTrackOffset; }
            set
            {
                if (value < 0) throw new ArgumentOutOfRangeException(nameof(value));
                m_endOfTrackOffset = value;
                update_end();
            }
        }

        private int LastTicks
        {
            get { return m_events.Count == 0 ? 0 : m_events[m_events.Count - 1].AbsoluteTicks; }
        }

        public MidiEvent GetMidiEvent(int index)
        {
            if (index < 0 || index >= Count) throw new ArgumentOutOfRangeException(nameof(index));
            return index == m_events.Count ? m_endOfTrack : m_events[index];
        }

        /// <summary>Inserts after any events already at the same tick.</summary>
        public void Insert(int position, IMidiMessage message)
        {
            if (position < 0) throw new ArgumentOutOfRangeException(nameof(position));
            if (message == null) throw new ArgumentNullException(nameof(message));
            int i = m_events.Count;
            while (i > 0 && m_events[i - 1].AbsoluteTicks > position) i--;
            MidiEvent e = new MidiEvent(position, message);
            e.Previous = i > 0 ? m_events[i - 1] : null;
            e.Next = i < m_events.Count ? m_events[i] : null;
            if (e.Previous != null) e.Previous.Next = e;
            if (e.Next != null) e.Next.Previous = e;
            m_events.Insert(i, e);
            update_end();
        }

        public void Remove(MidiEvent e)
        {
            if (e == null) throw new ArgumentNullException(nameof(e));
            int i = m_events.IndexOf(e);
            if (i < 0) throw new ArgumentException("The event is not a removable event of this track.", nameof(e));
            if (e.Previous != null) e.Previous.Next = e.Next;
            if (e.Next != null) e.Next.Previous = e.Previous;
            e.Previous = e.Next = null;
            m_events.RemoveAt(i);
            update_end();
        }

        /// <summary>Removes every real event; the track then ends at tick 0.</summary>
        public void Clear()
        {
            foreach (MidiEvent e in m_events) e.Previous = e.Next = null;
            m_events.Clear();
            m_endOfTrackOffset = 0;
            update_end();
        }

        private void update_end()
        {
            m_endOfTrack.AbsoluteTicks = Length;
            m_endOfTrack.Previous = m_events.Count == 0 ? null : m_events[m_events.Count - 1];
        }
    }

    public sealed class Sequence : IEnumerable<Track>
    {
        private readonly List<Track> m_tracks = new List<Track>();

        public Sequence() : this(480) { }

        public Sequence(int division)
        {
            if (division <= 0) throw new ArgumentOutOfRangeException(nameof(division));
            Division = division;
        }

        /// <summary>Ticks per quarter note (PPQN; SMPTE timing is not supported).</summary>
        public int Division { get; private set; }
        public int Count { get { return m_tracks.Count; } }
        public Track this[int index] { get { return m_tracks[index]; } }

        public void Add(Track track)
        {
            if (track == null) throw new ArgumentNullException(nameof(track));
            m_tracks.Add(track);
        }

        /// <summary>The length in ticks of the longest track.</summary>
        public int GetLength()
        {
            int length = 0;
            foreach (Track t in m_tracks) length = Math.Max(length, t.Length);
            return length;
        }

        /// <summary>Replaces the tracks with those of a standard MIDI file read from the stream.</summary>
        public void Load(Stream stream)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            MidiFile file = new MidiFile(stream, false);
            if (file.DeltaTicksPerQuarterNote <= 0 || file.DeltaTicksPerQuarterNote >= 0x8000)
                throw new NotSupportedException("Only PPQN timing is supported.");
            m_tracks.Clear();
            Division = file.DeltaTicksPerQuarterNote;
            for (int t = 0; t < file.Tracks; t++)
            {
                Track track = new Track();
                int lastTicks = 0;
                int endTicks = -1;
                foreach (NAudio.Midi.MidiEvent ev in file.Events[t])
                {
                    int ticks = checked((int)ev.AbsoluteTime);
                    MetaEvent meta = ev as MetaEvent;
                    if (meta != null && meta.MetaEventType == MetaEventType.EndTrack)
                    {
                        endTicks = ticks; // closes the track; not kept as a real event
                        continue;
                    }
                    IMidiMessage message;
                    if (meta != null)
                        message = new MetaMessage((MetaType)meta.MetaEventType, payload(ev));
                    else if (ev is SysexEvent)
                        message = new SysExMessage(payload(ev));
                    else if ((int)ev.CommandCode < 0xF0)
                    {
                        int m = ev.GetAsShortMessage();
                        message = new ChannelMessage((ChannelCommand)(m & 0xF0), m & 0x0F, (m >> 8) & 0x7F, (m >> 16) & 0x7F);
                    }
                    else
                        continue; // system common/real-time bytes do not belong in a file
                    track.Insert(ticks, message);
                    lastTicks = ticks;
                }
                track.EndOfTrackOffset = Math.Max(0, endTicks - lastTicks);
                m_tracks.Add(track);
            }
        }

        /// <summary>
        /// The bytes after the event's header: NAudio exports delta (0 here), then FF, type and a
        /// variable-length size for a meta event, or F0 for a system exclusive one.
        /// </summary>
        private static byte[] payload(NAudio.Midi.MidiEvent ev)
        {
            MemoryStream ms = new MemoryStream();
            long time = ev.AbsoluteTime;
            ev.Export(ref time, new BinaryWriter(ms));
            byte[] raw = ms.ToArray();
            int i = 2; // skip the one-byte zero delta and the status byte
            if (ev is MetaEvent)
            {
                i++; // type
                while ((raw[i++] & 0x80) != 0) { } // variable-length size
            }
            byte[] result = new byte[raw.Length - i];
            Array.Copy(raw, i, result, 0, result.Length);
            return result;
        }

        public IEnumerator<Track> GetEnumerator() { return m_tracks.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
