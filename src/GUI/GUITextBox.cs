using System.Collections.Generic;

using UnityShim;
using Rectangle = Sce.PlayStation.Core.Rectangle;

using Int = System.Int32;
using Bool = System.Boolean;
using String = System.String;
using Float = System.Single;
using System.Text.RegularExpressions;
using System.Text;


[System.Serializable]
public class GUITextBox : GUIComponent, IGameXml
{
    public enum VAlign
    {
        TOP,     // stuff goes towards the top
        CENTRE,  // the stuff's centred. there's no margin top or bottom
        BOTTOM   // the stuff goes right at the bottom
    }

	public GenericResourceBinding<TextResource> text
	{
		get { return m_text; }
		set { m_text = value; }
	}
	
	public GenericResourceBinding<FontResource> font
	{
		get { return m_font; }
		set { m_font = value; }
	}

	public IntVector2 windowSize
	{
		get { return m_windowSize; }
		set { m_windowSize = value; }
	}

	public Float scrollSpeed
	{
		get { return m_scrollSpeed; }
		set { m_scrollSpeed = value; }
	}

	public Color colour
	{
		get { return m_colour; }
		set { m_colour = value; }
	}
	
	public GUIAlign align
	{
		get { return m_align; }
		set { m_align = value; }
	}
	
	public VAlign valign
	{
		get { return m_valign; }
		set { m_valign = value; }
	}
	
	// if set, this overrides the base text
	public string displayText
	{
		get
        {
        	// An empty display text falls back to the bound text resource, so setting "" restores
        	// the original text.
        	if (!String.IsNullOrEmpty(m_displayText))
            return m_displayText;
            else return text.resource.text;
        }
		set
        {
            m_displayText = value;
            make_lines();
        }
	}

	private GenericResourceBinding<TextResource> m_text = new GenericResourceBinding<TextResource>();
	private GenericResourceBinding<FontResource> m_font = new GenericResourceBinding<FontResource>();

    private Color m_colour = Color.white;
    private IntVector2 m_windowSize; // size of the containing window
    private IntVector2 m_originalWindowSize = new IntVector2(); // size of the text box. set once on Instantiate
    private string m_displayText = string.Empty;
    private Float m_scrollSpeed; // speed in lines/second
	private GUIAlign m_align; // alignment horizontally
	private VAlign m_valign; // valignment of the stuff
    private List<FontLine> m_lines;
    private Float m_scrollPosition;
    private Float m_lastUpdate = -1;


	protected override void Instantiate()
	{
        m_originalWindowSize.x = windowSize.x;
        m_originalWindowSize.y = windowSize.y;
		// The unscaled size is saved first so that Retire can restore it. Otherwise each
		// Instantiate would scale an already scaled size.
		TheScaler.Instance.ScaleCoord(ref m_windowSize.m_x, ref m_windowSize.m_y);

		base.Instantiate();

        m_displayText = string.Empty;
        // Lines are built after scaling, so wrapping and clipping use the window size in screen
        // units.
        make_lines();

        if (scrollSpeed == 0)
        {
            m_scrollPosition = 0;
        }
        else
        {
            // A scrolling box starts one window height above the first line, so the text rolls in
            // from the bottom.
            m_scrollPosition = -windowSize.y;
        }
        m_lastUpdate = -1;
	}

    protected override void Retire()
    {
        if (m_lines != null)
        {
            foreach (FontLine fontLine in m_lines)
            {
                fontLine.Dispose();
            }
            m_lines = null;
        }
        base.Retire();

        m_windowSize.x = m_originalWindowSize.x;
        m_windowSize.y = m_originalWindowSize.y;
    }

    public override void ForEachResourceBinding(Resource.BindingAction action)
	{
		base.ForEachResourceBinding (action);

		action (m_text);
		action (m_font);
	}


	protected override void OnUpdate()
	{
        base.OnUpdate();

        if (scrollSpeed != 0)
        {
            Float now = TheTime.instance.game_time;
            // The first update after Instantiate only records the time; this keeps the gap before
            // the first frame from producing a jump.
            if (m_lastUpdate > 0)
            {
                Float delta = scrollSpeed * (now - m_lastUpdate);
                m_scrollPosition += delta;
            }
            m_lastUpdate = now;
        }
	}

	protected override void DoRender(ref float zValue)
	{
        // Calculate where we want to start drawing and the total number of lines we have to draw.
        Vector2 drawPos = GetDrawPosition(windowSize.x, windowSize.y);
        FontResource fontBind = font;
        var fontL = fontBind.font;
        var lineHeight = fontL.lineHeight;

        Float h = drawPos.y;

        Int lineDisplayHeight = 0;

        // Work out which line to start drawing from and the subline position
        Int startLine = (Int)(m_scrollPosition / lineHeight);
        // Once scrolling passes the last line, it wraps back to the start position below the
        // window. The text therefore loops forever.
        if (startLine > m_lines.Count)
        {
            // if we go off the end of the text, reset back to the original position
            m_scrollPosition = -windowSize.y;            
            // Floor keeps the start line negative for the lines above the text, e.g. height 200
            // and lineHeight 20 give -10.
            startLine = (Int)System.Math.Floor((-windowSize.y / (float)lineHeight));
        }
        // Pixel offset inside the start line, used for smooth scrolling between whole lines.
        Float subLinePos = m_scrollPosition - startLine * lineHeight;


        // Work out how many lines we want to display.
        // Use height of window plus one line so that we don't accidentally miss out a line as it appears at the bottom.
        // Do this if we have line scrolling. Otherwise just display the whole window.
        Int lineHeightCount = windowSize.y;
        if (scrollSpeed != 0)
        {
            // One extra line lets a partly visible line at the bottom edge be drawn during
            // scrolling.
            lineHeightCount += lineHeight;
        }

        // Work out how many lines we're going to display.
        Float lineYOffset = 0;

        // Work out how many lines can fit on the window
        Float linesPossibleDisplay = lineHeightCount / lineHeight;
        // Work out how many lines we're gonna display
        // If we've not got enough lines to fill the display
        if (linesPossibleDisplay > m_lines.Count)
        {            
            switch (valign)
            {
                case VAlign.CENTRE:
                    // Applied only when every line fits. TOP and any other value keep an offset of
                    // 0.
                    lineYOffset = ( windowSize.y - (m_lines.Count * lineHeight)) / 2f;
                    break;
                case VAlign.BOTTOM:
                    lineYOffset = windowSize.y - (m_lines.Count * lineHeight);
                    break;

            }
        }

        // Display lines     
        for (Int counter=startLine; counter<m_lines.Count; counter++)
        {
            // Negative indices are the blank lead-in before the text scrolls in. They advance h
            // without drawing anything.
            if (counter >= 0)
            {
                FontLine fontLine = m_lines[counter];
                // Work out the horizontal position of this line
                Float horizontalLinePos = drawPos.x;
                switch (align)
                {
                    case GUIAlign.LEFT:
                        horizontalLinePos = drawPos.x;
                        break;

                    case GUIAlign.CENTRE:
                        // Centrally Align
                        horizontalLinePos = drawPos.x + (windowSize.x - fontLine.dimensions.width) / 2f;
                        break;

                    case GUIAlign.RIGHT:
                        // Right align
                        horizontalLinePos = drawPos.x + windowSize.x - fontLine.dimensions.width;
                        break;
                }

                fontLine.position = new Vector2(horizontalLinePos, h - subLinePos + lineYOffset);
                fontLine.Render(colour, zValue);
            }

            h += lineHeight;
            lineDisplayHeight += lineHeight;
            // Break of ouside the window rect.
            if (lineDisplayHeight > lineHeightCount)
                return;
        }
    }

	public override Rect GetRect()
	{
		Vector2 drawPos = GetDrawPosition(windowSize.x, windowSize.y);
		return new Rect(drawPos.x, drawPos.y, windowSize.x, windowSize.y);
	}

    private void make_lines()
    {
        Vector2 pos = GetDrawPosition(windowSize.x, windowSize.y);
        Rectangle clipRect = new Rectangle((int)pos.x, (int)pos.y, windowSize.x, windowSize.y);


        // The lines of the text being replaced are released here; Retire releases the last ones.
        if (m_lines != null)
        {
            foreach (FontLine oldLine in m_lines)
            {
                oldLine.Dispose();
            }
        }
        m_lines = new List<FontLine>();
        // Splits on both \n and \r\n line endings.
        string[] rawLines = Regex.Split(displayText, "\r?\n"); // probably don't really need the ? unless someone uses old windows editors to modify these files.
        Font fontUnity = font.resource.font;
        var spaceWidth = fontUnity.spaceWidth;
        foreach (string oneLine in rawLines)
        {
            // Find the word widths.
            string[] words = oneLine.Split(' ');
            int[] wordWidths = new int[words.Length]; // I couldn't do this as a regexp, so cached the words and measured them.
            for (int counter = 0; counter < words.Length; counter++)
            {
                string oneWord = words[counter];
                TextDimensions oneWordDimensions = FontRenderer.GetTextDimensions(oneWord, fontUnity);
                wordWidths[counter] = oneWordDimensions.width;
            }

            int lineWidth = 0;

            // iterate through all the words building lines out of them
            int wordsLeftOver = words.Length;
            int walkthroughIndex = 0;
            while (wordsLeftOver > 0)
            {
                StringBuilder outputString = new StringBuilder();
                for ( int counter = walkthroughIndex; counter < words.Length; counter++ )
                {
                    // Can we fit it on the window? (Including a space)
                    if (lineWidth + wordWidths[counter] > windowSize.x && counter != walkthroughIndex)
                    {
                        // No
                        break;
                    }

                    // Yes
                    outputString.Append(words[counter]);
                    wordsLeftOver--;
                    lineWidth += wordWidths[counter];

                    // Break if we can't fit the space in
                    if (lineWidth + spaceWidth > windowSize.x)
                    {
                        break;
                    }

                    outputString.Append(" ");
                    lineWidth += spaceWidth;
                }
                
                // Insert the line into the list of lines
                FontLine fontLine = new FontLine(outputString.ToString(), fontUnity, false);
                // Clips every line to the window rectangle fixed at build time, which is what
                // hides partly scrolled lines.
                fontLine.material.scissor = true;
                fontLine.material.scissorRectangle = clipRect;
                m_lines.Add(fontLine);

                // Update the word walkthrough counters
                lineWidth = 0;
                // Words are taken in order, so the count of words used so far is the index of the
                // next word.
                walkthroughIndex = words.Length - wordsLeftOver;
            }
        }
    }

    public override void ReadXML(GameXmlReader reader)
	{
		base.ReadXML (reader);

		text = reader.ParseCustom<GenericResourceBinding<TextResource>>("text");
		font = reader.ParseCustom<GenericResourceBinding<FontResource>>("font");

		windowSize = reader.ParseIGameXml<IntVector2>("windowSize");
        
        scrollSpeed = reader.ParseSingle("scrollSpeed");

		colour = reader.ParseIGameXml<Color> ("colour");
		align = reader.ParseEnum<GUIAlign>("align");
		valign = reader.ParseEnum<VAlign>("valign");
	}
}
