/*
 * Wraps DirectInput access to the mouse, the keyboard and the first attached game controller in
 * static device fields, and delivers their state through two events and a key query. Launch must
 * run first: it creates the devices, sets their cooperative levels, gives every joystick axis a
 * -1000 to +1000 range, and then acquires them. Input is read only inside Acquire, which
 * reacquires devices, raises the mouse and joystick events and caches the keyboard state that
 * GetKeyState reads, so it has to be called again for each fresh reading. Device errors are caught
 * and never reach the caller.
 */
using System;
using Microsoft.DirectX;
using Microsoft.DirectX.DirectInput;
using System.Windows.Forms;

namespace EvleDex
{
	public static class DranoLiaInputManager
	{
		/// <summary>
		/// Each value is its own bit so values can be combined; All (0x7) is Mouse, Keyboard and
		/// Joystick together.
		/// </summary>
		[Flags]
		public enum InputDevices
		{
			Mouse = 0x1,
			Keyboard = 0x2,
			Joystick = 0x4,
			All = 0x7
		}

		public delegate void JoystickEventHandler(int xAxis, int yAxis, int zAxis,
			int rxAxis, int ryAxis, int rzAxis, int pov);

		public delegate void MouseEventHandler(bool left, bool right, bool middle,
			int x, int y, int z);

		/// <summary>
		/// Backing delegates for the public events; the Check methods invoke them directly, and
		/// null means nobody has subscribed.
		/// </summary>
		static MouseEventHandler MouseStateEvent;
		static JoystickEventHandler JoystickStateEvent;

		public static event MouseEventHandler MouseEvent
		{
			add
			{
				MouseStateEvent += value;
			}

			remove
			{
				MouseStateEvent -= value;
			}
		}

		public static event JoystickEventHandler JoystickEvent
		{
			add
			{
				JoystickStateEvent += value;
			}

			remove
			{
				JoystickStateEvent -= value;
			}
		}

		/// <summary>
		/// Set by Launch; joystick stays null when no game controller is attached, and every use of
		/// it checks for that.
		/// </summary>
		private static Device mouse = null;
		private static Device keyboard = null;
		private static Device joystick = null;
		/// <summary>
		/// Replaced on each successful keyboard read and left unchanged when a read fails, so
		/// GetKeyState reports the last good state.
		/// </summary>
		private static KeyboardState keyboardState = null;

		public static void Launch(Form form)
		{
			DranoLiaInputManager.mouse = new Device(SystemGuid.Mouse);
			DranoLiaInputManager.mouse.SetCooperativeLevel(form, CooperativeLevelFlags.Background | 
				CooperativeLevelFlags.NonExclusive);

			DranoLiaInputManager.keyboard = new Device(SystemGuid.Keyboard);
			DranoLiaInputManager.keyboard.SetCooperativeLevel(form, CooperativeLevelFlags.Background | 
				CooperativeLevelFlags.NonExclusive);

			// Only the first attached game controller is used; the break leaves the loop as soon
			// as its device is created.
			foreach(DeviceInstance obj in Manager.GetDevices(DeviceClass.GameControl, EnumDevicesFlags.AttachedOnly))
			{
				DranoLiaInputManager.joystick = new Device(obj.InstanceGuid);
				break;
			}
			
			if(DranoLiaInputManager.joystick != null)
			{
				DranoLiaInputManager.joystick.SetDataFormat(DeviceDataFormat.Joystick);
				// The joystick is foreground and exclusive, unlike the background, non-exclusive
				// mouse and keyboard, so it is usable only while the form is in front;
				// CheckJoystickState reacquires it after it is lost.
				DranoLiaInputManager.joystick.SetCooperativeLevel(form, CooperativeLevelFlags.Foreground | 
					CooperativeLevelFlags.Exclusive);

				foreach(DeviceObjectInstance obj in DranoLiaInputManager.joystick.Objects)
				{
					// Only objects whose id carries the axis type bits get a range, so buttons and
					// POV hats keep their own values and each axis reports from -1000 to +1000.
					if((obj.ObjectId & (int)DeviceObjectTypeFlags.Axis) != 0)
					{
						DranoLiaInputManager.joystick.Properties.SetRange(ParameterHow.ById,
							obj.ObjectId, new InputRange(-1000, +1000));
					}
				}
			}

			DranoLiaInputManager.Acquire();
		}

		public static void Acquire()
		{
			DranoLiaInputManager.Acquire(InputDevices.All);
		}

		/// <summary>
		/// The flags choose which devices to acquire, but all three states are read afterwards
		/// either way. Any exception ends the try block early, so the remaining acquires and reads
		/// are skipped for that call.
		/// </summary>
		public static void Acquire(InputDevices devices)
		{
			try
			{
				if((devices & InputDevices.Mouse) !=0) DranoLiaInputManager.mouse.Acquire();
				if((devices & InputDevices.Keyboard) !=0) DranoLiaInputManager.keyboard.Acquire();
				if(DranoLiaInputManager.joystick != null && (devices & InputDevices.Joystick) !=0)
					DranoLiaInputManager.joystick.Acquire();
				
				DranoLiaInputManager.CheckMouseState();
				DranoLiaInputManager.CheckKeyState();
				DranoLiaInputManager.CheckJoystickState();
			}
			catch {}
		}

		public static void Unacquire()
		{
			DranoLiaInputManager.Unacquire(InputDevices.All);
		}

		/// <summary>
		/// Releases the chosen devices; errors are ignored, as in Acquire.
		/// </summary>
		public static void Unacquire(InputDevices devices)
		{
			try
			{
				if((devices & InputDevices.Mouse) !=0) DranoLiaInputManager.mouse.Unacquire();
				if((devices & InputDevices.Keyboard) !=0) DranoLiaInputManager.keyboard.Unacquire();
				if(DranoLiaInputManager.joystick != null && (devices & InputDevices.Joystick) !=0)
					DranoLiaInputManager.joystick.Unacquire();
			}
			catch {}
		}

		/// <summary>
		/// When polling fails because the device is not acquired or was lost, one reacquire is
		/// tried, and if that also fails no event is raised this time. Other poll errors fall
		/// through to reading the state.
		/// </summary>
		private static void CheckJoystickState()
		{
			// Devices
			if(null == DranoLiaInputManager.joystick) return;

			// joystick data query
			try
			{
				DranoLiaInputManager.joystick.Poll();
			}
			catch(InputException e)
			{
				if(e is NotAcquiredException || e is InputLostException)
				{
					try
					{
						DranoLiaInputManager.joystick.Acquire();
					}
					catch(InputException)
					{
						return;
					}
				}
			}

			// get joystick state
			try
			{
				JoystickState state = DranoLiaInputManager.joystick.CurrentJoystickState;
				// The event gets the six axis values and only the first POV value.
				if(DranoLiaInputManager.JoystickStateEvent != null) DranoLiaInputManager.JoystickStateEvent(
					state.X, state.Y, state.Z, state.Rx, state.Ry, state.Rz, state.GetPointOfView()[0]);
			}
			catch(InputException) {}
		}

		/// <summary>
		/// After a DirectX error, Acquire is retried for as long as it throws InputLostException
		/// and stops on success or on any other InputException. buttons stays null after a failed
		/// read, so no event is raised until a later call succeeds.
		/// </summary>
		private static void CheckMouseState()
		{
			// mouse state variables
			MouseState mouseState = new MouseState();
			byte[] buttons = null;
			InputException inException = null;
			
			// get current mouse state
			try
			{
				mouseState = DranoLiaInputManager.mouse.CurrentMouseState;
				buttons = mouseState.GetMouseButtons();
			}
			catch(DirectXException)
			{
				// attempt acquiring
				bool lostInput = true;
				do
				{
					try
					{
						DranoLiaInputManager.mouse.Acquire();
						lostInput = false;
					}
					catch(InputLostException)
					{
						lostInput = true;
					}
					catch(InputException e)
					{
						inException = e;
						lostInput = false;
					}
				}
				while(lostInput);
			}

			// invoke event
			if(DranoLiaInputManager.MouseStateEvent != null && buttons != null)
			{
				DranoLiaInputManager.MouseStateEvent(
					buttons[0] != 0, buttons[1] != 0, buttons[2] != 0, 
					mouseState.X, mouseState.Y, mouseState.Z);
			}
		}

		/// <summary>
		/// Reads the last successfully read keyboard state; until one read succeeds, no key is down.
		/// </summary>
		public static bool GetKeyState(Key key)
		{
			return DranoLiaInputManager.keyboardState != null && DranoLiaInputManager.keyboardState[key];
		}

		/// <summary>
		/// Uses the same reacquire loop as CheckMouseState; a failed read leaves keyboardState
		/// unchanged.
		/// </summary>
		private static void CheckKeyState()
		{
			// exception found
			InputException inException = null;

			// get current key state
			try
			{
				DranoLiaInputManager.keyboardState = DranoLiaInputManager.keyboard.GetCurrentKeyboardState();
			}
			catch(DirectXException)
			{
				// attempt acquiring
				bool lostInput = true;
				do
				{
					try
					{
						DranoLiaInputManager.keyboard.Acquire();
						lostInput = false;
					}
					catch(InputLostException)
					{
						lostInput = true;
					}
					catch(InputException e)
					{
						inException = e;
						lostInput = false;
					}
				}
				while(lostInput);
			}
		}

		/// <summary>
		/// Disposes every device that was created; the fields keep their references, so Launch must
		/// run again before the devices are used.
		/// </summary>
		public static void Stop()
		{
			DranoLiaInputManager.mouse.Dispose();
			DranoLiaInputManager.keyboard.Dispose();
			if(DranoLiaInputManager.joystick != null) DranoLiaInputManager.joystick.Dispose();
		}
	}
}
