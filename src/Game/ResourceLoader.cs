using System;
using System.Xml.Serialization;
using System.IO;
using System.IO.IsolatedStorage;
using UnityShim;
using System.Threading;

public class ResourceLoader
{
    public GameDescription description
    {
        get
        {
            // Waits for a load still running, so the description returned is the loaded one.
            if ( !m_load_completed ) WaitLoaded();
            return m_gameDesc;
        }
    }
    private GameDescription m_gameDesc = null;

    private bool m_load_completed = false;
    private Thread m_thread = null;
    private object m_lock = new object();


    /* Constructor starts the background loading
     */
    public ResourceLoader()
    {
        // On a single core loading runs inline in the constructor, with no thread.
        if ( Environment.ProcessorCount > 1 )
        {
            m_thread = new Thread( threaded_loader );
            m_thread.Start();
        }
        else
        {
            do_load_resources();
        }
    }

    /* Loading on a different thread
     */
    private void threaded_loader()
    {
        // The load takes no lock: WaitLoaded joins this thread while it holds m_lock, so a loader
        // still waiting for that lock would never end.
        do_load_resources();
    }
    
    /* Waiting if on a different thread - 
     */
    public void WaitLoaded()
    {
        lock ( m_lock )
        {
            if ( m_thread != null )
            {
                m_thread.Join();
            }
            m_thread = null;
        }
        // Reaching here without completion means the load thread ended early on an exception.
        if ( !m_load_completed ) throw new InvalidOperationException( "Inexplicably not got the resources loaded" );
    }

    /* Does the loading and signals completion
     */
    private void do_load_resources()
    {
        BeatSliderResources.Register();

        if ( System.IO.File.Exists( "/Application/build/BeatSlider.xml" ) )
            m_gameDesc = GameXmlReader.DeSerialize<GameDescription>( "/Application/build/BeatSlider.xml" );


        //
        // Finalisation
        //
        if ( m_gameDesc.preloadResources != null )
            m_gameDesc.preloadResources.Setup( m_gameDesc );

        m_load_completed = true;
    }
}
