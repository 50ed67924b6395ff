/*
 * Board that plays its pieces as music. Assigning music binds a bar to each cell and rebuilds the
 * current composition, and each BoardChanged event rebuilds it again while music is set. Rendering
 * draws a play head at the song position, scissors the grid, places sparkles on groove lines where
 * the play head crosses unmuted pieces, and then lets the base board draw. Subclasses choose
 * whether incorrect tiles are muted and whether remix bars are used. Terminate releases the vertex
 * buffer and material taken in the constructor.
 */
using System;
using System.Linq;
using UnityShim;

public abstract class MusicBoard : Board
{
    const float PLAYHEAD_Z_OFFSET = 0;
    const float SPARKLE_Z_OFFSET = 5.0f;

    GameSkinDescription m_skinDescription;
    Music m_music;
    Material m_playbackHeadMaterial;
    Texture m_playHeadTexture;
    RectVertexBuffer m_playheadVertexBuffer;

    public Music music
    {
        get { return m_music; }
        set
        {
            m_music = value;
            // Assigning null only clears the field; a non-null value attaches bars first so that
            // the rebuild which follows adds them to the composition.
            if (value != null)
            {
                attach_notes();
                HandleBoardChanged(this, EventArgs.Empty);
            }
        }
    }

    bool m_playheadEnabled = true;
    public bool playheadEnabled
    {
        get { return m_playheadEnabled; }
        set { m_playheadEnabled = value; }
    }

    protected abstract bool muteIncorrectTiles { get; }
    protected abstract bool isRemix { get; }

    public MusicBoard(BoardDescription description, GameSkinDescription skinDescription)
        : base(description)
    {
        m_skinDescription = skinDescription;


        //setup playhead material
        Debug.Log("About to Setup playhead material");
        // This line dereferences the skin's binding and its resource, so both must be set. A null
        // texture leaves the material unset, and the play head is then never drawn.
        m_playHeadTexture = m_skinDescription.playHeadTexture.resource.texture;
        if (m_playHeadTexture != null)
        {
            m_playbackHeadMaterial = MaterialLibrary.Instance.GetMaterial(MaterialName.Screen, m_playHeadTexture);
            m_playbackHeadMaterial.color = m_skinDescription.playHeadTint;
            m_playbackHeadMaterial.colourMask = ColourMask.All;
        }

        //setup vbuffer
        Debug.Log("About to Setup playhead vbuffer");
        m_playheadVertexBuffer = new RectVertexBuffer();
        m_playheadVertexBuffer.uvRect = new Rect(0, 0, 1, 1);
        Debug.Log("playhead done");

        // Subscribed once here, so each BoardChanged rebuilds the composition while music is set.
        BoardChanged += new EventHandler(HandleBoardChanged);

    }

    public override void Terminate()
    {
        base.Terminate();

        if (m_playheadVertexBuffer != null) { m_playheadVertexBuffer.Dispose(); }
        m_playheadVertexBuffer = null;

        // Released with the same name and texture it was fetched with; nulling the buffer and
        // material fields makes a repeated Terminate skip both releases.
        if (m_playbackHeadMaterial != null) { MaterialLibrary.Instance.ReleaseMaterial(MaterialName.Screen, m_playHeadTexture); }
        m_playbackHeadMaterial = null;
    }

    public override void Restart()
    {
        base.Restart();
        OnRestart();
    }

    protected virtual void OnRestart()
    {
    }

    public override void OnUpdate()
    {
        base.OnUpdate();

    }

    public override void Render(float zValue)
    {
        TileSetNew currentTileset = TileSetBase.current as TileSetNew;
        if (currentTileset != null)
        {
            // Resets the blend range to (-2, -1) each frame. DrawPlaybackHead replaces it with the
            // play head's span when it draws, and base.Render later draws tiles with whichever
            // value is set.
            currentTileset.blendRange = new Vector2(-2, -1);
        }

        if (playheadEnabled)
        {
            DrawPlaybackHead(zValue);
        }

        int playheadX = get_playhead_xpos(false);

        bool renderSparkles = true; //this is to allow us to skip rendering the sparkles when clipping

        // With scissoring, only the part right of the play head stays visible: a grid 800 wide
        // with the play head at 300 clips from x + 300 with width 500. A play head past the grid,
        // or stopped music (play head at grid width), gives width 0 and no sparkles.
        if (scissor && playheadX >= 0)
        {
            int clipAmount = (int)m_gridSize.x - playheadX;
            if (clipAmount <= 0)
            {
                renderSparkles = false;
            }

            TileSetBase.current.SetScissor((int)position.x + playheadX, (int)position.y, Math.Max(clipAmount, 0), (int)m_gridSize.y);
        }
        else
        {
            TileSetBase.current.SetScissor((int)position.x, (int)position.y, (int)m_gridSize.x, (int)m_gridSize.y);
        }

        //render sparkles
        if (renderSparkles && currentTileset != null)
        {
            update_sparkles(currentTileset.sparkles, currentTileset.grooveLines.resource);
            foreach (Sparkle sparkle in currentTileset.sparkles)
            {
                if (sparkle.enabled)
                {
                    sparkle.Render(zValue - SPARKLE_Z_OFFSET);
                }
            }
        }

        base.Render(zValue);
    }

    void DrawPlaybackHead(float zValue)
    {
        // A skin with no play head texture has no play head to draw.
        if (m_music != null && m_music.Playing && m_playHeadTexture != null)
        {
            GL.PushMatrix(ref GL.screenPixelMatrix);
            Sce.PlayStation.Core.Matrix4 matrix = GL.current;
            // When scissoring, the unwrapped position is used so the play head matches the clip
            // edge; otherwise it wraps within one gameplay loop.
            int playHeadPos = get_playhead_xpos(!scissor);
            int offset = m_playHeadTexture.width / 2;
            // Centred on the play head: a 64-pixel texture at position 300 starts at 268 plus the
            // board x and spans the grid height.
            m_playheadVertexBuffer.rect = new Rect(playHeadPos - offset + position.x, position.y, m_playHeadTexture.width, m_gridSize.y);
            m_playheadVertexBuffer.Draw(m_playbackHeadMaterial, zValue - PLAYHEAD_Z_OFFSET, ref matrix);

            GL.PopMatrix();
            if (TileSetBase.current is TileSetNew)
            {
                TileSetNew currentTileset = (TileSetNew)TileSetBase.current;
                // After PopMatrix, the current matrix's x translation M41 is added, so the blend
                // range covers the play head rect offset by the enclosing transform.
                currentTileset.blendRange = new Vector2(m_playheadVertexBuffer.rect.x + GL.current.M41, m_playheadVertexBuffer.rect.x + m_playheadVertexBuffer.rect.width + GL.current.M41);
            }
            
        }
    }

    /// <summary>
    /// Maps the song position to a pixel column. Length 4000 with 2 gameplay loops gives a part of
    /// 2000; position 2500 wraps to 500 when limited, so 0.25 of an 800 grid gives 200. Unlimited,
    /// the ratio 1.25 gives 1000. Stopped music returns -1 if limited, else the grid width.
    /// </summary>
    int get_playhead_xpos(bool limitToGameplay)
    {
        int x = -1;
        if (m_music != null && m_music.Playing)
        {
            int partLength = m_music.Length / m_music.gameplayLoopCount;

            int currentPosition = m_music.CurrentPosition;
            if(limitToGameplay)
            {
                currentPosition = currentPosition % partLength;
            }

            float partPos = (float)currentPosition / (float)partLength;
            x = (int)(partPos * m_gridSize.x);
        }
        else if(limitToGameplay)
        {
            x = -1;
        }
        else
        {
            x = (int)m_gridSize.x;
        }
        return x;
    }

    void HandleBoardChanged(object sender, EventArgs e)
    {
        if (m_music != null)
        {
            Composition composition = m_music.CurrentComposition;

            try
            {
                // EditingEnd runs in finally, so an exception while rebuilding still closes the
                // edit.
                composition.EditingBegin();
                int index = 0;
                for (int y = 0; y < CountY; y++)
                {
                    composition.ResetTrack(y);
                    for (int x = 0; x < CountX; x++, index++)
                    {
                        Piece piece = GetPiece(x, y);
                        if (piece != null)
                        {
                            // A piece sounds if it is unmuted and either solved or incorrect tiles
                            // are not muted.
                            if (piece.IsSolved || !muteIncorrectTiles)
                            {
                                if (!piece.Muted)
                                {
                                    composition.AddBar(x, y, piece.Bar);
                                }
                            }
                        }
                    }
                }

                if (IsSolved() && finalPiece != null)
                {
                    composition.AddBar(CountX - 1, CountY - 1, finalPiece.Bar);
                }
            }
            finally
            {
                composition.EditingEnd();
            }
        }
    }

    void attach_notes()
    {
        for (int y = 0; y < CountY; y++)
        {
            for (int x = 0; x < CountX; x++)
            {
                Bar bar = m_music.GetBar(x, y, isRemix);
                SetBar(x, y, bar);
            }
        }
    }

    void update_sparkles(Sparkle[] sparkles, TileGrooveLines lines)
    {
        // Uses the position wrapped to one gameplay loop; -1 when stopped, which disables every
        // sparkle below.
        float playheadPos = get_playhead_xpos(true);

        int spark = 0;
        if (playheadPos >= 0)
        {
            foreach (Piece piece in m_pieces)
            {
                if (!piece.Muted)
                {
                    float pieceWidth = piece.size.x;
                    float pieceStart = piece.displayPosition.x;
                    float pieceEnd = pieceStart + pieceWidth;

                    if (playheadPos >= pieceStart && playheadPos < pieceEnd)
                    {
                        int trackIndex = piece.HomeReference.y;

                        int pieceX = piece.HomeReference.x;
                        // The groove line lookup uses the piece's home column, not where it is
                        // displayed: width 100, home x 2, display start 300 and play head 340 give
                        // pixel 240 on the line.
                        int pieceXPixels = pieceX * (int)pieceWidth;
                        // Scale shrinks near piece edges: the distance to the nearer edge, 40 in
                        // that example, is capped at the sparkle's default scale.
                        float pieceAlpha = Mathf.Min(playheadPos - pieceStart, pieceEnd - playheadPos);
                        pieceXPixels += (int)(playheadPos - pieceStart);
                        float sparkY = lines.GetValue(trackIndex, pieceXPixels) + piece.displayPosition.y;

                        sparkles[spark].position = new Vector2(playheadPos, sparkY) + position;
                        sparkles[spark].enabled = true;
                        sparkles[spark].pieceCorrect = piece.Correct;
                        sparkles[spark].scale = Mathf.Min(sparkles[spark].defaultScale, pieceAlpha);
                        spark++;
                        if (spark >= sparkles.Length)
                        {
                            break;
                        }
                    }
                }
            }
        }

        while (spark < sparkles.Length)
        {
            sparkles[spark].enabled = false;
            spark++;
        }
    }
}
