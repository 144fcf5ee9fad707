namespace Indispensable {
	using System.Windows.Forms;
	using System.Runtime.InteropServices;

	/// <summary>
	/// Provides methods that aid when reading the keyboard state.
	/// </summary>
	public static class KeyboardAid {

		[DllImport("user32",EntryPoint="GetKeyState")]
		private static extern short GetKeyState(int vKey);

		public static KeyStateInfo GetKeyState(Keys key) {

			// GetKeyState sets the sign bit while the key is down, and bit 0 while it is toggled.
			// High returns 1 only for a negative state; Low is 1 only when the state is exactly 1.
			short state = GetKeyState((int)key);
			int low = Low(state);
			int high = High(state);
			bool pressed = (low == 1) ? true : false;
			bool toggled = (high == 1) ? true : false;

			// The constructor takes (key, pressed, toggled), so IsPressed gets the key-down
			// result. IsToggled is true only for a toggled key that is not held.
			return new KeyStateInfo(key, toggled, pressed);
		}


		private static int High(int keyState) {
			if (keyState > 0) {
				return (keyState >> 16);
			} else {
				return ((keyState >> 16) & 1 );
			}
			
		}

		private static int Low(int keyState) {
			return (keyState & 0xffff);
		}

		public struct KeyStateInfo {

			readonly Keys _key;
			readonly bool _isPressed;
			readonly bool _isToggled;

			public KeyStateInfo(Keys key, bool ispressed, bool istoggled) {
				_key = key;
				_isPressed = ispressed;
				_isToggled = istoggled;
			}

			/// <summary>
			/// Gets an instance of a <see cref="KeyStateInfo"/> with default values.
			/// </summary>
			/// <value>A <see cref="KeyStateInfo"/> instance with default values.</value>
			public static KeyStateInfo Default {
				get { return new KeyStateInfo(Keys.None, false, false); }
			}

			public Keys Key {
				get { return _key; }
			}

			public bool IsPressed {
				get { return _isPressed; }
			}

			public bool IsToggled {
				get { return _isToggled; }
			}
		}
	}
}
