using System;
using RennoRex.Boards.Firefox;
using RennoRex.Platform;

namespace RennoRex.App.Rom
{
    /// <summary>
    /// Maps keyboard scancodes, cabinet input codes and gamepad axes onto the board's buttons and
    /// analog stick. A held mission preset places the stick at a fixed position.
    /// </summary>
    public sealed class FirefoxControls
    {
        /// <summary>
        /// Indexed by preset 0 to 3.
        /// </summary>
        public static readonly (byte X, byte Y)[] MissionStick = { (64, 96), (64, 160), (64, 224), (0, 128) };
        public int Throw { get; }
        /// <summary>
        /// Clamping keeps 0x80 ± Throw inside 1 to 255, and gives the keys a non-zero throw.
        /// </summary>
        public FirefoxControls(FirefoxBoard board, int stickThrow = 127) { _board = board; Throw = Math.Clamp(stickThrow, 1, 127); }

        // Keyboard: two buttons and the four mission presets; anything else is not handled here.
        public bool Key(int scancode, bool down)
        {
            // Returning true marks the key as consumed; codes not listed fall through to the
            // caller.
            switch (scancode)
            {
                case 31: _board.SetButton(FirefoxButton.RightTrigger, down); return true;
                case 32: _board.SetButton(FirefoxButton.CoinAux, down); return true;
                case 62: Preset(0, down); return true;                                     // preset 1
                case 63: Preset(1, down); return true;                                     // preset 2
                case 64: Preset(2, down); return true;                                     // preset 3
                case 65: Preset(3, down); return true;                                     // preset 4
                default: return false;
            }
        }

        /// <summary>
        /// Codes not listed are ignored without any signal.
        /// </summary>
        public void Arcade(int code, bool down)
        {
            switch (code)
            {
                case 0: _up = down; UpdateStick(); break;          // up
                case 2: _down = down; UpdateStick(); break;        // down
                case 1: _left = down; UpdateStick(); break;        // left
                case 3: _right = down; UpdateStick(); break;       // right
                // Start stays pressed while either code 4 or code 6 is held, so releasing one of
                // them does not release it.
                case 4: _start = down; _board.SetButton(FirefoxButton.LeftTrigger, _start || _ctrl); break;
                case 6: _ctrl = down; _board.SetButton(FirefoxButton.LeftTrigger, _start || _ctrl); break;
                case 20: _board.SetButton(FirefoxButton.RightTrigger, down); break;
                case 21: _board.SetButton(FirefoxButton.LeftThumb, down); break;
                case 22: _board.SetButton(FirefoxButton.RightThumb, down); break;
                case 9: _board.SetButton(FirefoxButton.CoinLeft, down); break;
                case 10: _board.SetButton(FirefoxButton.CoinRight, down); break;
                case 24: _board.SetButton(FirefoxButton.CoinAux, down); break;
                case 25: Preset(0, down); break;                // preset 1
                case 26: Preset(1, down); break;
                case 27: Preset(2, down); break;
                case 28: Preset(3, down); break;
            }
        }

        // The gamepad's left stick drives the board's analog stick when no stick key is held.
        public bool PadAxis(GamepadAxis axis, short value)
        {
            // For other axes the stick stays unchanged.
            if (axis == GamepadAxis.LeftX) _padX = value;
            else if (axis == GamepadAxis.LeftY) _padY = value;
            else return false;
            UpdateStick(); return true;
        }

        /// <summary>Release every held input and clear the board's inputs.</summary>
        public void ReleaseAll()
        {
            _up = _down = _left = _right = _start = _ctrl = false;
            _preset = -1;
            _padX = _padY = 0;
            _board.ReleaseAllInputs();
        }

        private const int Deadzone = 6000;
        private static int Analog(short v)
        {
            // Promoted to int, so -32768 gives 32768 and the Min caps it at 127. Example: 19383
            // gives 13383 * 127 / 26767 = 63.
            int a = Math.Abs(v); if (a < Deadzone) return 0;
            int mag = Math.Min(127, (int)((a - Deadzone) * 127L / (32767 - Deadzone)));
            return v >= 0 ? mag : -mag;
        }
        private static byte ToByte(int centreOffset) => (byte)Math.Clamp(0x80 + centreOffset, 0, 0xFF);

        private void Preset(int index, bool down)
        {
            // A new preset replaces the held one, and releasing a preset that is no longer current
            // changes nothing. Releasing the current preset leaves none, even if an older one is
            // still held.
            if (down) _preset = index; else if (_preset == index) _preset = -1;
            UpdateStick();
        }

        private void UpdateStick()
        {
            // a held preset owns the stick; otherwise the keys, then the gamepad
            if (_preset >= 0) { var p = MissionStick[_preset]; _board.SetStick(p.X, p.Y); return; }
            // Opposite keys held together cancel to 0, which lets the gamepad drive that axis.
            int y = (_down ? Throw : 0) - (_up ? Throw : 0), x = (_right ? Throw : 0) - (_left ? Throw : 0);
            // The fallback is per axis, so a key can drive one axis while the gamepad drives the
            // other.
            if (y == 0) y = Analog(_padY);
            if (x == 0) x = Analog(_padX);
            _board.SetStick(ToByte(x), ToByte(y));
        }

        private readonly FirefoxBoard _board;
        private bool _up, _down, _left, _right, _start, _ctrl;
        private short _padX, _padY;
        private int _preset = -1;
    }
}
