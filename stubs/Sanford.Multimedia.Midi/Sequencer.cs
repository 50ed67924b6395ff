// Stand-in for the Sanford MIDI library (written from the game's callers; file parsing by
// NAudio.Midi). The sequencer only compiles for the game: it keeps its state, plays nothing and
// raises none of its events.
using System;
using System.Collections.Generic;

namespace Sanford.Multimedia.Midi
{
    public sealed class Sequencer
    {
#pragma warning disable 0067 // declared for the callers, never raised
        public event EventHandler PlayingCompleted;
        public event EventHandler<ChannelMessageEventArgs> ChannelMessagePlayed;
        public event EventHandler<StoppedEventArgs> Stopped;
        public event EventHandler<SysExMessageEventArgs> SysExMessagePlayed;
        public event EventHandler<ChasedEventArgs> Chased;
        public event EventHandler<MetaMessageEventArgs> MetaMessagePlayed;
#pragma warning restore 0067

        private int m_position;

        public Sequence Sequence { get; set; }

        /// <summary>The playback position in ticks.</summary>
        public int Position
        {
            get { return m_position; }
            set
            {
                if (value < 0) throw new ArgumentOutOfRangeException(nameof(value));
                m_position = value;
            }
        }

        public void Start() { m_position = 0; }
        public void Continue() { }
        public void Stop() { }
        public void Dispose() { }
    }

    public sealed class ChannelMessageEventArgs : EventArgs
    {
        public ChannelMessageEventArgs(ChannelMessage message) { Message = message; }
        public ChannelMessage Message { get; }
    }

    public sealed class MetaMessageEventArgs : EventArgs
    {
        public MetaMessageEventArgs(MetaMessage message) { Message = message; }
        public MetaMessage Message { get; }
    }

    public sealed class SysExMessageEventArgs : EventArgs
    {
        public SysExMessageEventArgs(SysExMessage message) { Message = message; }
        public SysExMessage Message { get; }
    }

    /// <summary>The messages that bring the output up to date after a position change.</summary>
    public sealed class ChasedEventArgs : EventArgs
    {
        public ChasedEventArgs(IEnumerable<ChannelMessage> messages) { Messages = messages; }
        public IEnumerable<ChannelMessage> Messages { get; }
    }

    /// <summary>The messages (note-offs) that silence the output when playback stops.</summary>
    public sealed class StoppedEventArgs : EventArgs
    {
        public StoppedEventArgs(IEnumerable<ChannelMessage> messages) { Messages = messages; }
        public IEnumerable<ChannelMessage> Messages { get; }
    }
}
