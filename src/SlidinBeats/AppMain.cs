/*
 * Runs the game: Main initializes the subsystems, then loops forever pumping system events,
 * updating input and the game, and rendering, until a ThreadAbortException breaks the loop and
 * Term tears everything down. Initialize and Term share the static camera built by create_camera.
 * The remaining static helpers are diagnostics: they play level and front-end music for timed
 * spans while logging memory, or use reflection to print ForEachResourceBinding and
 * ForEachContainedResource method bodies for resource types.
 */
using System;

using System.Threading;
using System.Reflection;

using Sce.PlayStation.Core.Environment;
using UnityEngine;
using UnityShim;

namespace SlidinBeats
{
    public class AppMain
    {
        /// <summary>
        /// The single camera made by create_camera; Term destroys it along with its GameObject and
        /// then clears this field.
        /// </summary>
        static Camera ms_camera;

        /// <summary>
        /// メインエントリ
        /// </summary>
        /// <param name="args">使いません</param>
        public static void Main(string[] args)
        {
            // 初期化
            Initialize();

            // The loop has no exit condition, so it ends only through the ThreadAbortException
            // caught below; any other exception leaves Main without reaching Term.
            try
            {
                // メインループ
                while (true)
                {
                    // イベントチェック
                    SystemEvents.CheckEvents();
                    // Each frame runs in a fixed order: events, then input and game update, then
                    // rendering.
                    Update();
                    Render();
                }

            }
            catch (ThreadAbortException e)
            {
                Debug.Log("ThreadAbort: " + e.Message);
                // ResetAbort stops the runtime from re-raising the abort at the end of the catch
                // block, which lets execution continue on to Term.
                Thread.ResetAbort();
            }

            Term();
        }
        
        /// <summary>
        /// 初期化
        /// </summary>
        public static void Initialize()
        {
            // Graphics is set up first, before the splash screen is shown.
            GraphicsSystem.Init();

            // start intro pic as soon as possible
            GUISlideShow.ShowInitialSplash();

            // The loader is assigned before TheGame.instance is first read below.
            TheGame.resourceLoader = new ResourceLoader();

            MaterialLibrary.Init();

            TheTime.Init();

            // The playback thread is started before the game instance is fetched and started.
            DirectComposition.StartPlaybackThread();

            TheGame game = TheGame.instance;

            // The splash is refreshed between the slower startup steps.
            GUISlideShow.UpdateInitialSplash();

            // The camera is created before game.Start runs.
            create_camera();

            game.Start();

            GUISlideShow.UpdateInitialSplash();
        }

        /// <summary>
        /// Updateをコール
        /// </summary>
        public static void Update()
        {
            Input.Update();
            TheGame.instance.OnUpdate();
        }
        /// <summary>
        /// HUD表示をコール
        /// </summary>
        public static void Render()
        {
            // A frame is drawn only while GUIManager has a topmost screen; otherwise no
            // BeginRender/EndRender pair runs at all for that frame.
            if (GUIManager.instance.topMost != null)
            {
                Camera.BeginRender();
                Performance.instance.BeginProfile();
                TheGame.instance.Render();
                // Flushing queued render requests inside the profile bracket counts their cost in
                // the profiled time.
                RenderRequest.Flush();
                Performance.instance.EndProfile();
                Camera.EndRender();
            }
        }

        /// <summary>
        /// 終了時処理
        /// </summary>
        public static void Term()
        {
            // Shutdown runs in a fixed order: game, resources (dumped, then terminated), fonts,
            // slide show, materials, debug and camera, then two garbage-collection passes, with
            // graphics last.
            TheGame.instance.Term();

            TheResourceManager.instance.DumpInstantiatedResources();
            TheResourceManager.instance.Term();

            Font.Term();

            FontRenderer.instance.Term();

            GUISlideShow.Term();

            // remove references to gameobjects owned by shared resources.
            MaterialLibrary.Instance.Term();

            Debug.Term();

            // The camera's GameObject is destroyed before the camera itself, and each step is
            // guarded against null.
            if (ms_camera != null)
            {
                if (ms_camera.gameObject != null)
                {
                    ms_camera.gameObject.Destroy();
                }

                ms_camera.Destroy();
            }
            ms_camera = null;

            // Two collect-and-wait passes: objects freed by finalizers in the first pass can be
            // reclaimed only by the second, and both finish before the graphics system terminates.
            System.GC.Collect();
            System.GC.WaitForPendingFinalizers();
            System.GC.Collect();
            System.GC.WaitForPendingFinalizers();

            GraphicsSystem.Instance.Term();

            Debug.Log("MainClass finished!");
        }

        static void create_camera()
        {
            GameObject go = new GameObject();
            go.hideFlags = 0;
            go.name = "Main Camera";

            ms_camera = new Camera();
            go.AddComponent(ms_camera);
            // The mask has a single bit set, for the "HUD Display" layer; if that layer were index
            // 8, the mask would be 1 << 8 = 256, so this camera draws only objects on that layer.
            ms_camera.cullingMask = 1 << LayerMask.NameToLayer("HUD Display");

            CameraScript camera_script = new CameraScript();
            go.AddComponent(camera_script);

            // Awake is called by hand once the script is attached to the GameObject.
            camera_script.Awake();

            Debug.Log("Camera Created");
        }

        /// <summary>
        /// Stops the front-end music, then plays each level's music for 5 seconds in turn.
        /// </summary>
        static void do_sound_test()
        {
            FrontEndMusic.instance.Term();

            int tmax = TheGame.instance.numLevels;

            // When level reaches tmax - 1 it is reset to 0 and then incremented back to 1, so with
            // tmax 4 the order is 1, 2, 0, 1, 2, 0 and so on, and the loop keeps cycling; with
            // tmax of 1 or less it does not run at all.
            for (int level = 1; level < tmax; level++)
            {
                if (level == (tmax - 1))
                {
                    level = 0;
                }

                sound_test_level_music(level, 5.0f);
            }
        }

        /// <summary>
        /// Activates the level, builds a Music sized to the board's cell grid, fills its
        /// composition with one bar per cell, then plays it while pumping audio until it stops or
        /// the time runs out, and finally releases everything and logs memory.
        /// </summary>
        static void sound_test_level_music(int levelIndex, float duration)
        {
            LevelDescription2 level = TheGame.instance.GetLevelDescription(levelIndex);

            MidiResource midi = level.midiFile;
            SoundFontResource soundFont = level.soundFont;
            level.Activate();

            Console.WriteLine(string.Format("Playing MID {0}", level.midiFile.name));

            GUIScreen scrn = level.gameScreen.resource;

            GUIBoard brd = scrn.FindComponent<GUIBoard>();

            // If the screen has no GUIBoard, nothing plays, but the level is still activated and
            // then deactivated.
            if (brd != null)
            {
                int w = brd.description.cellCount.x;
                int h = brd.description.cellCount.y;

                Music music = new Music(midi.midi, soundFont.soundFont, 0, w, h, false);

                Composition comp = music.CurrentComposition;

                // The finally block makes sure EditingEnd is paired with EditingBegin even if
                // building a bar throws.
                try
                {
                    comp.EditingBegin();

                    for (int row = 0; row < h; row++)
                    {
                        // Each row is one track, which is cleared before that row's bars are added
                        // column by column.
                        comp.ResetTrack(row);

                        for (int col = 0; col < w; col++)
                        {
                            Bar bar = music.GetBar(col, row, false);

                            comp.AddBar(col, row, bar);
                        }
                    }
                }
                finally
                {
                    comp.EditingEnd();
                }

                // A non-negative duration passes 1 to Play and a negative one passes -1; a
                // negative duration also turns off the time check below, so playback lasts until
                // the music stops on its own.
                music.Play(duration >= 0.0f ? 1 : -1);
                
                DateTime start = DateTime.Now;


                while (music.Playing == true)
                {
                    TheAudioManager.instance.OnUpdate();
                    Camera.BeginRender();
                    Camera.EndRender();

                    if (duration >= 0.0f)
                    {
                        DateTime now = DateTime.Now;

                        TimeSpan timePassed = now - start;
                        float ftimePassed = (float)timePassed.TotalSeconds;

                        // With duration 5.0, Stop is called once more than 5 seconds have passed,
                        // and the loop then waits until Playing turns false.
                        if (ftimePassed > duration)
                        {
                            music.Stop();
                        }
                    }

                }

                // Placeholder {0} is the memory total and {1} is the level index, which is the
                // reverse of the argument order in the text.
                Console.WriteLine(string.Format("Before deactivate ({1}): total memory = {0}", 
                    GC.GetTotalMemory(false),
                    levelIndex));

                music.DeActivateSamples();
                music.Term();
                music = null;
            }

            level.Deactivate();
            // The locals are cleared before collecting, so that these references do not keep the
            // level's resources alive.
            midi = null;
            soundFont = null;
            level = null;

            // Memory is logged after each of the two collections so the totals can be compared.
            GC.Collect();
            GC.WaitForPendingFinalizers();

            Console.WriteLine(string.Format("Just collected garbage ({1}): total memory = {0}",
                    GC.GetTotalMemory(false),
                    levelIndex));

            GC.Collect();
            GC.WaitForPendingFinalizers();

            Console.WriteLine(string.Format("Just collected garbage ({1}): total memory = {0}",
                    GC.GetTotalMemory(false),
                    levelIndex));
        }

        /// <summary>
        /// Loads the overture MIDI and sound font by name, starts front-end music at the given
        /// level, and pumps audio until it stops or the duration is exceeded.
        /// </summary>
        static void sound_front_end_test(int frontEndLevel, float duration)
        {
            MidiResource midi = TheResourceManager.instance.GetResource(typeof(MidiResource), "merged_overture") as MidiResource;

            SoundFontResource soundFont = TheResourceManager.instance.GetResource(typeof(SoundFontResource), "overture") as SoundFontResource;

            FrontEndMusic.instance.SetMusic(midi, soundFont, frontEndLevel);

            DateTime start = DateTime.Now;

            while (FrontEndMusic.instance.playing == true)
            {
                TheAudioManager.instance.OnUpdate();
                Camera.BeginRender();
                Camera.EndRender();

                if (duration >= 0.0f)
                {
                    DateTime now = DateTime.Now;

                    TimeSpan timePassed = now - start;
                    float ftimePassed = (float)timePassed.TotalSeconds;

                    if (ftimePassed > duration)
                    {
                        FrontEndMusic.instance.Stop();
                    }
                }
            }
        }

        /// <summary>
        /// Alternates front-end music at level 15 with each level's music, using the same cycling
        /// order as do_sound_test.
        /// </summary>
        static void do_sound_test2()
        {
            MidiResource midi = TheResourceManager.instance.GetResource(typeof(MidiResource), "merged_overture") as MidiResource;

            SoundFontResource soundFont = TheResourceManager.instance.GetResource(typeof(SoundFontResource), "overture") as SoundFontResource;

            // This first SetMusic uses -1; each call to sound_front_end_test then sets the music
            // again with level 15.
            FrontEndMusic.instance.SetMusic(midi, soundFont, -1);

            System.Random rnd = new System.Random();

            int tmax = TheGame.instance.numLevels;

            for (int level = 1; level < tmax; level++)
            {
                if (level == (tmax - 1))
                {
                    level = 0;
                }

                // rnd.Next(500, 1000) returns 500 to 999, so each duration falls between 5.00 and
                // 9.99 seconds.
                float time = rnd.Next(500, 1000) / 100f;
                sound_front_end_test(15, time);

                time = rnd.Next(500, 1000) / 100f;
                sound_test_level_music(level, time);
            }
        }

        /// <summary>
        /// Scans four assemblies for every type assignable to Resource, Resource itself included,
        /// and dumps each one.
        /// </summary>
        static void do_resource_test()
        {
            Assembly[] assemblies = new Assembly[] { typeof(BeatSliderResources).Assembly, typeof(GUIAlign).Assembly, 
                typeof(AudioSources).Assembly,
                typeof(FileResource).Assembly };

            foreach (Assembly assembly in assemblies)
            {
                Type[] types = assembly.GetTypes();

                foreach (Type type in types)
                {
                    if (typeof(Resource).IsAssignableFrom(type))
                    {
                        do_resource_dump(type);
                    }
                }
            }
        }

        /// <summary>
        /// FindMembers filter: it accepts a field whose type is exactly the searched type or
        /// derives from it. objSearch must be a Type, or the cast throws InvalidCastException.
        /// </summary>
        static bool find_fields_of_type(MemberInfo objMemberInfo, object objSearch)
        {
            // Check if this member is of type FieldInfo...  
            if (objMemberInfo.MemberType == MemberTypes.Field)
            {
                FieldInfo info = (objMemberInfo as FieldInfo);

                if ((info.FieldType.IsSubclassOf((Type) objSearch)) ||
                    (info.FieldType == (Type)objSearch))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Prints C# source text for two override methods. Each ResourceBinding field gets an
        /// action call, and each Resource field gets a null-checked action call. A base call is
        /// emitted only when the type derives from Resource, so Resource itself gets none, because
        /// IsSubclassOf is false for the type itself.
        /// </summary>
        static void do_resource_dump(Type tResource)
        {
            MemberInfo[] binds = tResource.FindMembers(MemberTypes.Field,
                                                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                                                        find_fields_of_type, typeof(ResourceBinding));

            MemberInfo[] contains = tResource.FindMembers(MemberTypes.Field,
                                                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                                                        find_fields_of_type, typeof(Resource));

            // Types with neither kind of field print nothing, not even the header.
            if ((binds.Length + contains.Length) > 0)
            {
                Console.WriteLine(string.Format("=== {0} ===", tResource.Name));

                if (binds.Length > 0)
                { 
                    Console.WriteLine("public override void ForEachResourceBinding(BindingAction action)");
                    Console.WriteLine("{");

                    if (tResource.IsSubclassOf(typeof (Resource)))
                    {
                        // The embedded "\n" adds a blank line after the base call.
                        Console.WriteLine("\tbase.ForEachResourceBinding(action);\n");
                    }

                    foreach (MemberInfo inf in binds)
                    {
                        // The null check guards the cast, though a field-only search yields
                        // FieldInfo members.
                        FieldInfo fi = inf as FieldInfo;

                        if (fi != null)
                        {
                            Console.WriteLine(string.Format("\taction({0});", fi.Name));
                        }
                    }

                    Console.WriteLine("}");
                }

                if (contains.Length > 0)
                {
                    Console.WriteLine("public override void ForEachContainedResource(ResourceAction action)");
                    Console.WriteLine("{");

                    if (tResource.IsSubclassOf(typeof(Resource)))
                    {
                        Console.WriteLine("\tbase.ForEachContainedResource(action);\n");
                    }

                    foreach (MemberInfo inf in contains)
                    {
                        FieldInfo fi = inf as FieldInfo;

                        if (fi != null)
                        {
                            Console.WriteLine(string.Format("\tif({0} != null)", fi.Name));
                            Console.WriteLine(string.Format("\t\taction({0});", fi.Name));
                        }
                    }

                    Console.WriteLine("}");
                }

            }
        }
    }
}
