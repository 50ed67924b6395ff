/*
 * Turns MIDI channel messages into calls on two abstract hooks that a subclass implements to start
 * and stop sounds. Per-channel patch, volume and pan are kept here and read by NoteOn when it
 * calls OnPlayNote, so ProgramChange and Controller messages affect only notes started after them.
 * Each handle OnPlayNote returns is stored by channel and note number, so NoteOff, a repeated
 * NoteOn or Reset can pass that same handle back to OnStopNote. SysEx and system common messages
 * are accepted and ignored.
 */
using Sanford.Multimedia.Midi;

/// <summary>
/// Evaluates ChannelMessages read by an input device and translates into the actual device.
/// </summary>
internal abstract class MidiOutputDevice
{
    #region Abstracts

    /// <summary>
    /// Receives a handle that OnPlayNote returned for the same channel and note; every call site in
    /// this class checks for null first, so a null handle is never passed in.
    /// </summary>
    protected abstract void OnStopNote(object notes);
    /// <summary>
    /// A null return stores nothing, so a later NoteOff for that channel and note does nothing.
    /// </summary>
    protected abstract object OnPlayNote(PresetID patch, MidiNote noteNumber, int noteVelocity,
                                       float volume, float pan, bool isPercussion);
    #endregion
    #region Member Variables

    /// <summary>
    /// Track each playback
    /// </summary>
    private object[,] m_playingSamples = new object[MidiNote.MIDI_MAX_CHANNELS, 128];
    /// <summary>
    /// NoteOn passes the entry itself to OnPlayNote, and ProgramChange and BankSelect change its
    /// fields in place rather than replacing it.
    /// </summary>
    private PresetID[] m_currentPatches = new PresetID[MidiNote.MIDI_MAX_CHANNELS];
    private float[] m_currentVolumes = new float[MidiNote.MIDI_MAX_CHANNELS];
    /// <summary>
    /// Per-channel pan; the Pan controller maps its value to roughly -1.016 up to 1, with 0 at
    /// centre.
    /// </summary>
    private float[] m_currentPan = new float[MidiNote.MIDI_MAX_CHANNELS];

    #endregion
    #region Constructors

    /// <summary>
    /// Because Reset is virtual, a subclass override runs here before the subclass constructor
    /// body; the handle table is still empty, so no OnStopNote call can happen.
    /// </summary>
    public MidiOutputDevice()
    {
        Reset();
    }

    #endregion
    public virtual void Reset()
    {
        for (int i = 0; i < MidiNote.MIDI_MAX_CHANNELS; i++)
        {
            // The percussion channel (zero-based 9) defaults to bank 128 program 0; every other
            // channel defaults to bank 0 program 0.
            m_currentPatches[i] = (i == MidiNote.PERCUSSION_CHANNEL) ? new PresetID(128, 0) : new PresetID(0, 0);
            m_currentVolumes[i] = 1f;
            m_currentPan[i] = 0f;
        }
        // Stops each handle still sounding and clears its slot, so a later NoteOff or Reset does
        // not stop it a second time.
        for (int row = 0; row <= MidiNote.MIDI_MAX_CHANNELS - 1; row++)
        {
            for (int col = 0; col <= 127; col++)
            {
                if (m_playingSamples[row, col] != null)
                {
                    OnStopNote(m_playingSamples[row, col]);
                    m_playingSamples[row, col] = null;
                }
            }
        }
    }

    #region Public Methods
    /// <summary>
    /// Evaluate channel message and run command
    /// </summary>
    /// <param name="message"></param>
    public void Send(ChannelMessage message)
    {
        int velocity;
        switch (message.Command)
        {
            case ChannelCommand.NoteOn:
                // Data1 is the note number, which also serves as the second index into the handle
                // table.
                MidiNote note = new MidiNote(message.Data1);
                // If this note is already playing stop it.
                if (m_playingSamples[message.MidiChannel, message.Data1] != null)
                {
                    // Stopping the old handle before starting the new one keeps it from being
                    // overwritten while still sounding.
                    OnStopNote(m_playingSamples[message.MidiChannel, message.Data1]);
                    m_playingSamples[message.MidiChannel, message.Data1] = null;
                }
                velocity = message.Data2;
                // A NoteOn with velocity 0 acts as a note off: the slot was already cleared above
                // and no new sound is started.
                if (velocity > 0)
                {
                    // The percussion flag is true only for channel 9.
                    object snd = OnPlayNote(m_currentPatches[message.MidiChannel], note, velocity,
                                            m_currentVolumes[message.MidiChannel],
                                            m_currentPan[message.MidiChannel],
                        (message.MidiChannel == MidiNote.PERCUSSION_CHANNEL));
                    m_playingSamples[message.MidiChannel, message.Data1] = snd;
                }
                break;
            case ChannelCommand.NoteOff:
                // A NoteOff with no stored handle, for example after a velocity-0 NoteOn, does
                // nothing.
                object obj = m_playingSamples[message.MidiChannel, message.Data1];
                if (obj != null)
                {
                    OnStopNote(obj);
                    m_playingSamples[message.MidiChannel, message.Data1] = null;
                }
                break;
            case ChannelCommand.ProgramChange:
                // Only the program changes; the bank set earlier by BankSelect is kept.
                m_currentPatches[message.MidiChannel].Program = message.Data1;
                break;
            case ChannelCommand.Controller:
                switch ((ControllerType)message.Data1)
                {
                    case ControllerType.BankSelect:
                        int bank = message.Data2;
                        if (message.MidiChannel == MidiNote.PERCUSSION_CHANNEL)
                        {
                            // On the percussion channel the bank is counted down from 128: a value
                            // of 0 gives bank 128 and 1 gives bank 127; other channels use the
                            // value as is.
                            bank = 128 - message.Data2;
                        }
                        m_currentPatches[message.MidiChannel].Bank = bank;
                        break;
                    case ControllerType.Volume:
                        // Volume is (value / 127) raised to the audio manager's power: 127 gives
                        // 1, and 64 with a power of 2 would give about 0.504 squared, roughly
                        // 0.254.
                        m_currentVolumes[message.MidiChannel] =
                            UnityShim.Mathf.Pow(((float)message.Data2) / 127, TheAudioManager.instance.m_channelVolumePower);
                        if (TheAudioManager.instance.DebugSpam)
                        {
                            UnityShim.Debug.Log("Channel:" + message.MidiChannel.ToString() +
                                " setting volume to " + message.Data2.ToString() + "=" + 
                                m_currentVolumes[message.MidiChannel]);
                        }
                        break;
                    case ControllerType.Pan:
                        // 64 gives 0 (centre), 127 gives 1 and 0 gives about -1.016; the result is
                        // not clamped here.
                        m_currentPan[message.MidiChannel] = ((float)message.Data2 - 64) / 63.0f;
                        if (TheAudioManager.instance.DebugSpam)
                        {
                            UnityShim.Debug.Log("Channel:" + message.MidiChannel.ToString() +
                                " setting pan to " + message.Data2.ToString() + "=" +
                                m_currentPan[message.MidiChannel]);
                        }
                        break;
                    // Every other controller type is ignored.
                    default:
                        break;
                }
                break;
            // Every other channel command is ignored.
            default:
                break;
        }
    }

    public void Send(SysExMessage message)
    {
    }

    public void Send(SysCommonMessage message)
    {
    }
    #endregion
}
