// Stand-in for the console's pads: two virtual game-controller pads attached to SDL, which
// MonoGame reads through GamePad.GetState like real ones. The keyboard of the game window feeds
// them every frame, and a test presses them through Press and Release.
using System;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace MatchingFrenzy.Controllers
{
    public class Pads : GameComponent
    {
        const string SDL = "libSDL2-2.0.so.0";

        [DllImport(SDL)]
        static extern int SDL_JoystickAttachVirtual(int type, int axes, int buttons, int hats);

        [DllImport(SDL)]
        static extern IntPtr SDL_JoystickOpen(int deviceIndex);

        [DllImport(SDL)]
        static extern int SDL_JoystickSetVirtualButton(IntPtr joystick, int button, byte value);

        /// <summary>
        /// SDL's game-controller button numbers, in the order of MonoGame's Buttons below.
        /// </summary>
        static readonly Buttons[] _buttons = { Buttons.A, Buttons.B, Buttons.X, Buttons.Y, Buttons.Back, Buttons.BigButton,
            Buttons.Start, Buttons.LeftStick, Buttons.RightStick, Buttons.LeftShoulder, Buttons.RightShoulder,
            Buttons.DPadUp, Buttons.DPadDown, Buttons.DPadLeft, Buttons.DPadRight };

        /// <summary>
        /// Keys of the game window and the pad button each one holds.
        /// </summary>
        static readonly (Keys Key, PlayerIndex Pad, Buttons Button)[] _keys =
        {
            (Keys.A, PlayerIndex.One, Buttons.A),
            (Keys.B, PlayerIndex.One, Buttons.B),
            (Keys.X, PlayerIndex.One, Buttons.X),
            (Keys.Y, PlayerIndex.One, Buttons.Y),
            (Keys.Escape, PlayerIndex.One, Buttons.Back),
            (Keys.Enter, PlayerIndex.One, Buttons.Start),
            (Keys.Left, PlayerIndex.One, Buttons.DPadLeft),
            (Keys.Right, PlayerIndex.One, Buttons.DPadRight),
            (Keys.Down, PlayerIndex.One, Buttons.DPadDown),
            (Keys.P, PlayerIndex.Two, Buttons.Start),
            (Keys.U, PlayerIndex.Two, Buttons.Y),
            (Keys.J, PlayerIndex.Two, Buttons.DPadLeft),
            (Keys.L, PlayerIndex.Two, Buttons.DPadRight),
            (Keys.K, PlayerIndex.Two, Buttons.DPadDown),
        };

        /// <summary>
        /// SDL keeps virtual pads for the whole process, so they are attached once and every game
        /// made after that reuses them.
        /// </summary>
        static IntPtr[] _pads;

        KeyboardState _lastKeyboard;

        public Pads(Game game)
            : base(game)
        {
        }

        public override void Initialize()
        {
            if (_pads == null)
            {
                _pads = new IntPtr[2];

                for (int index = 0; index < _pads.Length; index++)
                {
                    // Type 1 is SDL_JOYSTICK_TYPE_GAMECONTROLLER: six axes, fifteen buttons, no hat.
                    _pads[index] = SDL_JoystickOpen(SDL_JoystickAttachVirtual(1, 6, 15, 0));
                }
            }

            base.Initialize();
        }

        public static void Press(PlayerIndex pad, Buttons button)
        {
            SDL_JoystickSetVirtualButton(_pads[(int)pad], Array.IndexOf(_buttons, button), 1);
        }

        public static void Release(PlayerIndex pad, Buttons button)
        {
            SDL_JoystickSetVirtualButton(_pads[(int)pad], Array.IndexOf(_buttons, button), 0);
        }

        /// <summary>
        /// Only a key that went down or up since the last frame changes its button, so buttons
        /// pressed from code stay as they are while the keyboard is idle.
        /// </summary>
        public override void Update(GameTime gameTime)
        {
            KeyboardState keyboard = Keyboard.GetState();

            foreach (var (key, pad, button) in _keys)
            {
                if (keyboard.IsKeyDown(key) && _lastKeyboard.IsKeyUp(key))
                {
                    Press(pad, button);
                }
                else if (keyboard.IsKeyUp(key) && _lastKeyboard.IsKeyDown(key))
                {
                    Release(pad, button);
                }
            }

            _lastKeyboard = keyboard;
            base.Update(gameTime);
        }
    }
}
