/*
 * Reads the PSM touch screen and gamepad once per Update and caches the results in static fields,
 * which the Unity-style accessors then return. Update runs HandleTouch and then HandleKeys.
 * HandleTouch works out touch-down and touch-up edges from how the finger count changed since the
 * previous poll. It also maps a single touch into game coordinates using Screen's real size,
 * device offset and clamp size, which GraphicsSystem's constructor sets up, so graphics should
 * exist before the first Update. HandleKeys turns the pad's held, pressed and released masks into
 * KeyCode flags, and Debounce clears the pressed and released flags until the next poll.
 */
using System;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Input;

namespace UnityShim
{
    /// <summary>
    /// Shim class for UnityEngine.Input
    /// </summary>
    static public class Input
    {
        // The amount (normalised) of the screen to reserve for user input buttons
        private const float ZIMULATOR_INPUT_COMPENSATE_REGION = 0.0f;

        /// <summary>
        /// touch_to_screen subtracts this from the top of the y range. Update copies the emulator
        /// constant (0.0) into it when running on the emulator; with 0 the rescale leaves y
        /// unchanged.
        /// </summary>
        private static float INPUT_COMPENSATE_REGION = 0.0f;

        private static Vector3 m_singleTouchPosition = new Vector3(0, 0, 0);
        private static Vector3 m_lastKnownTouchPosition = new Vector3(0, 0, 0);

        /// <summary>
        /// -1 means no poll has happened yet, so the first HandleTouch reports neither a down edge
        /// nor an up edge, even if a finger is already touching.
        /// </summary>
        private static int m_fingersDown = -1;

        private static bool m_bTouch = false;
        private static bool m_bTouchDown = false;
        private static bool m_bTouchUp = false;

        /// <summary>
        /// Holds NOT_ACTIVE until the first HandleKeys overwrites it with real pad state.
        /// </summary>
        private static KeyCode ms_buttons       = KeyCode.NOT_ACTIVE;
        private static KeyCode ms_buttonsUp     = KeyCode.None;
        private static KeyCode ms_buttonsDown   = KeyCode.None;

        public static KeyCode allKeysDown { get { return ms_buttonsDown; } }
        public static KeyCode allKeysUp { get { return ms_buttonsUp; } }
        public static KeyCode allKeys { get { return ms_buttons; } }

        /// <summary>
        /// This is zero whenever the finger count is anything but exactly one.
        /// lastKnownMousePosition keeps the last single-touch point through those gaps.
        /// </summary>
        public static Vector3 mousePosition { get { return m_singleTouchPosition; } }
        public static Vector3 lastKnownMousePosition { get { return m_lastKnownTouchPosition; } }

        /// <summary>
        /// buttonNo is not read, so every button number reports the same single-touch state.
        /// </summary>
        public static bool GetMouseButton(int buttonNo) { return m_bTouch; }
        public static bool GetMouseButtonDown(int buttonNo) { return m_bTouchDown; }
        public static bool GetMouseButtonUp(int buttonNo) { return m_bTouchUp; }
        /// <summary>
        /// Returns true if any bit of key was pressed this poll, so a combined mask such as Cross |
        /// Circle matches either button.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) { return (ms_buttonsDown & key) != 0 ? true : false; }
        

        public static void Update()
        {
            // Zimulator is too big
            if (Application.platform == RuntimePlatform.ZEmulator)
            { 
                INPUT_COMPENSATE_REGION = ZIMULATOR_INPUT_COMPENSATE_REGION;
            }

            HandleTouch();
            HandleKeys();
        }

        // For the user code an update function
        public static void Debounce()
        {
            // Only the edge flags are cleared; allKeys keeps the held state until the next Update.
            ms_buttonsDown = KeyCode.None;
            ms_buttonsUp = KeyCode.None;
        }

        private static void HandleTouch()
        {
            var touchData = Touch.GetData( 0 );
            int previousFingerdDown = m_fingersDown;
            // The count of active touches from the first touch device.
            m_fingersDown = touchData.Count;

            m_bTouchDown = m_bTouchUp = false;

            // Down edge: no fingers on the previous poll and exactly one now. Going from 0
            // straight to 2 fingers gives no down edge.
            if( previousFingerdDown != -1 
                && previousFingerdDown == 0 
                && m_fingersDown == 1 )
            {
                m_bTouchDown = true;
            }
            
            // Up edge: one finger on the previous poll and any other count now, so adding a second
            // finger also counts as a release.
            if( previousFingerdDown != -1
                && previousFingerdDown == 1
                && m_fingersDown != 1 )
            {
                m_bTouchUp = true;
            }

            // Two or more fingers are treated like none: the position is zeroed and the held state
            // is false.
            if( m_fingersDown == 1 )
            {
                m_singleTouchPosition = touch_to_screen(touchData[0]);
				m_lastKnownTouchPosition = m_singleTouchPosition;
				m_bTouch = true;
            }
            else
            {
                m_singleTouchPosition = new Vector3(0, 0, 0);
                m_bTouch = false;
            }
        }

        private static void HandleKeys()
        {
            var gamePadData = GamePad.GetData(0);
            // Held buttons; the next two lines give buttons pressed and released since the last
            // pad poll.
            ms_buttons = buttons_to_keycode(gamePadData.Buttons);
            ms_buttonsDown = buttons_to_keycode(gamePadData.ButtonsDown);
            ms_buttonsUp = buttons_to_keycode(gamePadData.ButtonsUp);
        }

        #region private helpers

        private static KeyCode buttons_to_keycode(GamePadButtons buttons)
        {
            var flags = KeyCode.None;
            var values = Enum.GetValues(typeof(GamePadButtons));

			foreach( GamePadButtons value in values )
            {
                // A pad value counts only when all of its bits are set in buttons.
                bool down = ((buttons & value) == value) ? true : false;
                if (!down) { continue; }

                switch (value)
                {
                    // Remappings of 'virtual' PSM buttons to 'actual' keycodes
                    case GamePadButtons.Left:
                        flags |= KeyCode.LEFT;
                        break;
                    case GamePadButtons.Up:
                        flags |= KeyCode.UP;
                        break;
                    case GamePadButtons.Right:
                        flags |= KeyCode.RIGHT;
                        break;
                    case GamePadButtons.Down:
                        flags |= KeyCode.DOWN;
                        break;
                    case GamePadButtons.Square:
                        flags |= KeyCode.Square;
                        break;
                    case GamePadButtons.Triangle:
                        flags |= KeyCode.Triangle;
                        break;
                    case GamePadButtons.Circle:
                        // Circle also raises Back and Cross also raises Accept, so callers can
                        // test either the face button or its action alias.
                        flags |= KeyCode.Circle;
                        flags |= KeyCode.Back;
                        break;
                    case GamePadButtons.Cross:
                        flags |= KeyCode.Cross;
                        flags |= KeyCode.Accept;
                        break;
                    case GamePadButtons.Start:
                        flags |= KeyCode.START;
                        break;
                    case GamePadButtons.Select:
                        flags |= KeyCode.SELECT;
                        break;
                    case GamePadButtons.L:
                        flags |= KeyCode.L1;
                        break;
                    case GamePadButtons.R:
                        flags |= KeyCode.R1;
                        break;
                    default: break;
                }
            }

            return flags;
        }

        /// <summary>
        /// Reverse of buttons_to_keycode: Back folds into Circle and Accept into Cross, so both
        /// alias pairs collapse to a single pad bit.
        /// </summary>
        private static GamePadButtons keycode_to_buttons(KeyCode keys)
        {
            GamePadButtons masks = (GamePadButtons)0;

            var allButtons = Enum.GetValues(typeof(KeyCode));

            foreach (KeyCode value in allButtons)
            {
                bool pressed = ((keys & value) == value) ? true : false;
                if (!pressed) { continue; }

                switch (value)
                {
                    // Remappings of 'actual' keycodes to 'virtual' PSM buttons
                    case KeyCode.LEFT:
                        masks |= GamePadButtons.Left;
                        break;
                    case KeyCode.UP:
                        masks |= GamePadButtons.Up;
                        break;
                    case KeyCode.RIGHT:
                        masks |= GamePadButtons.Right;
                        break;
                    case KeyCode.DOWN:
                        masks |= GamePadButtons.Down;
                        break;
                    case KeyCode.Square:
                        masks |= GamePadButtons.Square;
                        break;
                    case KeyCode.Triangle:
                        masks |= GamePadButtons.Triangle;
                        break;
                    case KeyCode.Circle: case KeyCode.Back:
                        masks |= GamePadButtons.Circle;
                        break;
                    case KeyCode.Cross: case KeyCode.Accept:
                        masks |= GamePadButtons.Cross;
                        break;
                    case KeyCode.START:
                        masks |= GamePadButtons.Start;
                        break;
                    case KeyCode.SELECT:
                        masks |= GamePadButtons.Select;
                        break;
                    case KeyCode.L1:
                        masks |= GamePadButtons.L;
                        break;
                    case KeyCode.R1:
                        masks |= GamePadButtons.R;
                        break;
                    default: break;
                }
            }

            return masks;
        }

        // Generate the same float values that Unity lands on as coordinates
        // The idea is to reverse map the input as our internal coordinates precisely match Unity's (as in rotated 90 degrees)
        private static Vector3 touch_to_screen(TouchData touch)
        {
            // Touch X and Y lie roughly in -0.5..0.5 about the screen centre, so adding 0.5 scales
            // them across the real size. Y is flipped so that it grows upward. For example, with
            // realHeight 544, Y = -0.5 (the top edge) gives y = 544 - 0 = 544.
            Vector3 v = new Vector3((touch.X + 0.5f) * Screen.realWidth,
                                     Screen.realHeight - ((touch.Y + 0.5f) * Screen.realHeight),
                                     0);

            // Rounding errors only come into play if I destroy the dual precision of the device vs game origin/co-ordinates
            // I'm over dividing and rounding here to produce game-origin locations

            // First convert to origin of the device screen imagery, x/y top left
            v.x = v.x - Screen.offsetDevice.X;
            // Moves the origin to the corner of the area where the game image is drawn on the
            // device.
            v.y = v.y - Screen.offsetDevice.Y;

            // Now convert that number into our origin co-ordinates (which is always consistent)
            v.x = (v.x * ((float)Screen.width / Screen.clampWidth));
            // Rescales from the clamped on-device size to Screen.width/height. For example, with
            // clampWidth 960 and Screen.width 480, x = 480 becomes 240.
            v.y = (v.y * ((float)Screen.height / Screen.clampHeight));

            // Now ensure the top portion of the screen is 'stripped'
            v.y = (v.y - INPUT_COMPENSATE_REGION) / (Screen.height - INPUT_COMPENSATE_REGION) * Screen.height;

            // With a compensate region r, y values from r to height map onto 0 to height; at r =
            // 0, y is unchanged. z is always 0.
            return v;
        }

        #endregion
    }
}
