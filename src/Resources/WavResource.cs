using UnityShim;
using SoundEnginePSM;
/// <summary>
/// .wav resource
/// </summary>
public class WavResource : FileResource
{
    #region Construction
    /// <summary>
    /// Default constructor
    /// </summary>
    public WavResource()
    {
    }

    /// <summary>
    /// Named constructor
    /// </summary>
    /// <param name="resourceName">Resource name</param>
    public WavResource(string resourceName)
        : base(resourceName)
    {
    }
    #endregion

    #region Properties
	public SoundClip soundClip
    {
        get
        {
            // Null until the resource has been activated; what SoundClip does at Retire depends on
            // whether it is IDisposable.
            return this.instantiated_object as SoundClip;
        }
    }
    #endregion

    #region Methods
    #region Resource

    /// <summary>
    /// Instantiate this
    /// </summary>
    protected override void Instantiate()
    {
		// Created from the build path; if construction throws, the manager never records the
		// resource.
		SoundClip soundClip = new SoundClip(buildFullFileName);

		instantiated_object = soundClip;

        base.Instantiate();
    }

    /// <summary>
    /// Called to retire this object on deinstantiation
    /// </summary>
    protected override void Retire()
    {
        // Adds nothing to the base teardown.
        base.Retire();
    }
    #endregion
    /// <summary>
    /// This is called by the resource manager to check in with the resource system
    /// </summary>
    public static void Register()
    {
        // Makes WavResource a type the manager can create.
        TheResourceManager.instance.RegisterResource(typeof(WavResource));
    }
    #endregion
}
