// Stand-in for the Sanford MIDI library (written from the game's callers; file parsing by
// NAudio.Midi). Messages, their builders and enums. Channels are 0-based (0-15).
using System;
using System.Linq;

namespace Sanford.Multimedia.Midi
{
    public enum MessageType { Channel, SystemExclusive, SystemCommon, SystemRealtime, Meta }

    public enum ChannelCommand
    {
        NoteOff = 0x80, NoteOn = 0x90, PolyPressure = 0xA0, Controller = 0xB0,
        ProgramChange = 0xC0, ChannelPressure = 0xD0, PitchWheel = 0xE0
    }

    /// <summary>Only the controllers the game names; any other number can be cast.</summary>
    public enum ControllerType { BankSelect = 0, Volume = 7, Pan = 10 }

    /// <summary>Meta event types of a MIDI file; any other type value can be cast.</summary>
    public enum MetaType
    {
        SequenceNumber = 0x00, Text = 0x01, Copyright = 0x02, TrackName = 0x03,
        InstrumentName = 0x04, Lyric = 0x05, Marker = 0x06, CuePoint = 0x07,
        ProgramName = 0x08, DeviceName = 0x09, ChannelPrefix = 0x20, Port = 0x21,
        EndOfTrack = 0x2F, Tempo = 0x51, SmpteOffset = 0x54, TimeSignature = 0x58,
        KeySignature = 0x59, ProprietaryEvent = 0x7F
    }

    public interface IMidiMessage
    {
        MessageType MessageType { get; }
    }

    public sealed class ChannelMessage : IMidiMessage
    {
        public ChannelMessage(ChannelCommand command, int midiChannel, int data1, int data2)
        {
            if (midiChannel < 0 || midiChannel > 15) throw new ArgumentOutOfRangeException(nameof(midiChannel));
            if (data1 < 0 || data1 > 127) throw new ArgumentOutOfRangeException(nameof(data1));
            if (data2 < 0 || data2 > 127) throw new ArgumentOutOfRangeException(nameof(data2));
            Command = command;
            MidiChannel = midiChannel;
            Data1 = data1;
            Data2 = data2;
        }

        public MessageType MessageType { get { return MessageType.Channel; } }
        public ChannelCommand Command { get; }
        public int MidiChannel { get; }
        public int Data1 { get; }
        public int Data2 { get; }

        public override string ToString()
        {
            return Command + " channel " + MidiChannel + " data1 " + Data1 + " data2 " + Data2;
        }
    }

    public sealed class ChannelMessageBuilder
    {
        public ChannelMessageBuilder() { Command = ChannelCommand.NoteOn; }

        public ChannelCommand Command { get; set; }
        public int MidiChannel { get; set; }
        public int Data1 { get; set; }
        public int Data2 { get; set; }
        public ChannelMessage Result { get; private set; }

        public void Build()
        {
            Result = new ChannelMessage(Command, MidiChannel, Data1, Data2);
        }
    }

    /// <summary>A meta event: its type and its payload bytes only (no FF, type or length).</summary>
    public sealed class MetaMessage : IMidiMessage
    {
        private readonly byte[] m_data;

        public MetaMessage(MetaType type, byte[] data)
        {
            // Only a null payload is refused in this stub. The library's MetaMessage also throws
            // an ArgumentException when the payload length does not fit the meta type, such as a
            // tempo payload that is not 3 bytes long.
            if (data == null) throw new ArgumentNullException(nameof(data));
            MetaType = type;
            m_data = (byte[])data.Clone();
        }

        public MessageType MessageType { get { return MessageType.Meta; } }
        public MetaType MetaType { get; }
        public int Length { get { return m_data.Length; } }
        public byte this[int index] { get { return m_data[index]; } }
        public byte[] GetBytes() { return (byte[])m_data.Clone(); }

        public override string ToString()
        {
            return MetaType + " [" + string.Join(" ", m_data.Select(b => b.ToString("X2"))) + "]";
        }
    }

    /// <summary>A system exclusive message; the game passes it through and never reads it.</summary>
    public sealed class SysExMessage : IMidiMessage
    {
        private readonly byte[] m_data;

        public SysExMessage(byte[] data)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            m_data = (byte[])data.Clone();
        }

        public MessageType MessageType { get { return MessageType.SystemExclusive; } }
        public byte[] GetBytes() { return (byte[])m_data.Clone(); }
    }

    /// <summary>A system common message; only named as a parameter type by the game.</summary>
    public sealed class SysCommonMessage : IMidiMessage
    {
        public MessageType MessageType { get { return MessageType.SystemCommon; } }
    }

    /// <summary>Tempo in microseconds per quarter note; the payload is 3 bytes, big-endian.</summary>
    public sealed class TempoChangeBuilder
    {
        private int m_tempo = 500000;

        public TempoChangeBuilder() { }

        public TempoChangeBuilder(MetaMessage message)
        {
            if (message == null) throw new ArgumentNullException(nameof(message));
            if (message.MetaType != MetaType.Tempo || message.Length < 3)
                throw new ArgumentException("Not a tempo meta message.", nameof(message));
            m_tempo = message[0] << 16 | message[1] << 8 | message[2];
        }

        public int Tempo
        {
            get { return m_tempo; }
            set
            {
                if (value < 0 || value > 0xFFFFFF) throw new ArgumentOutOfRangeException(nameof(value));
                m_tempo = value;
            }
        }

        public MetaMessage Result { get; private set; }

        public void Build()
        {
            Result = new MetaMessage(MetaType.Tempo,
                new byte[] { (byte)(m_tempo >> 16), (byte)(m_tempo >> 8), (byte)m_tempo });
        }
    }

    /// <summary>Time signature; the payload is [numerator, log2(denominator), clocks, 32nds].</summary>
    public sealed class TimeSignatureBuilder
    {
        public byte Numerator { get; set; } = 4;
        public byte Denominator { get; set; } = 4;
        public byte ClocksPerMetronomeClick { get; set; } = 24;
        public byte ThirtySecondNotesPerQuarterNote { get; set; } = 8;
        public MetaMessage Result { get; private set; }

        public void Build()
        {
            int d = Denominator;
            if (d == 0 || (d & (d - 1)) != 0)
                throw new InvalidOperationException("Denominator must be a power of two.");
            byte log2 = 0;
            while ((1 << log2) < d) log2++;
            Result = new MetaMessage(MetaType.TimeSignature,
                new byte[] { Numerator, log2, ClocksPerMetronomeClick, ThirtySecondNotesPerQuarterNote });
        }
    }
}
