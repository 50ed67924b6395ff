/*
 * Loads saved data at Awake when the save file exists, forwards camera start and each frame's
 * update to the shared game instance, and raises PreRender just before the camera renders.
 */
using System;
using System.IO;
using UnityShim;

public class CameraScript : Component
{
    public event EventHandler PreRender;

    public void Awake()
    {
        if (File.Exists(SaveData.saveFileName))
        {
            SaveData.Load(SaveData.saveFileName);
        }
    }
    private void Start()
    {
        TheGame.instance.OnCameraStart();
    }

    private void OnRenderObject()
    {
    }

    private void Update()
    {
        TheGame.instance.OnUpdate();
    }

    void OnPreRender()
    {
        if (PreRender != null)
        {
            PreRender(this, EventArgs.Empty);
        }
    }
}
