// Stand-in for Managed DirectX 9: DirectInput. Devices are plain stand-ins that keep their state: no game controller
// is attached, the system mouse and keyboard report what a test sets through SetMouseState/SetKeyState (the
// stand-in's one addition), and reading an unacquired device throws NotAcquiredException as DirectInput does.
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Microsoft.DirectX.DirectInput
{
    [Flags]
    public enum CooperativeLevelFlags { Exclusive = 1, NonExclusive = 2, Foreground = 4, Background = 8, NoWindowsKey = 16 }

    public enum DeviceClass { All = 0, Device = 1, Pointer = 2, Keyboard = 3, GameControl = 4 }

    [Flags]
    public enum DeviceObjectTypeFlags { All = 0, RelativeAxis = 1, AbsoluteAxis = 2, Axis = 3, PushButton = 4, ToggleButton = 8, Button = 12, PointOfView = 16 }

    [Flags]
    public enum EnumDevicesFlags { AllDevices = 0, AttachedOnly = 1, ForceFeedback = 0x100 }

    public enum ParameterHow { Device = 0, ByOffset = 1, ById = 2, ByUsage = 3 }

    public enum DeviceDataFormat { Mouse = 1, Keyboard, Joystick }

    // DIK_* scan codes.
    public enum Key
    {
        Escape = 1, D1, D2, D3, D4, D5, D6, D7, D8, D9, D0, Minus, Equals, BackSpace, Tab,
        Q, W, E, R, T, Y, U, I, O, P, LeftBracket, RightBracket, Return, LeftControl,
        A, S, D, F, G, H, J, K, L, SemiColon, Apostrophe, Grave, LeftShift, BackSlash,
        Z, X, C, V, B, N, M, Comma, Period, Slash, RightShift, Multiply, LeftAlt, Space, Capital,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, NumLock, Scroll,
        NumPad7, NumPad8, NumPad9, Subtract, NumPad4, NumPad5, NumPad6, Add, NumPad1, NumPad2, NumPad3, NumPad0, Decimal,
        F11 = 87, F12 = 88, NumPadEnter = 156, RightControl = 157, Divide = 181, RightAlt = 184, Pause = 197,
        Home = 199, Up = 200, PageUp = 201, Left = 203, Right = 205, End = 207, Down = 208, PageDown = 209, Insert = 210, Delete = 211
    }

    public class InputException : DirectXException { }
    public class NotAcquiredException : InputException { }
    public class InputLostException : InputException { }

    public static class SystemGuid
    {
        public static readonly Guid Keyboard = new Guid("6F1D2B61-D5A0-11CF-BFC7-444553540000");
        public static readonly Guid Mouse = new Guid("6F1D2B60-D5A0-11CF-BFC7-444553540000");
    }

    public struct DeviceInstance
    {
        public Guid InstanceGuid;
    }

    public struct DeviceObjectInstance
    {
        public int ObjectId;
    }

    public class DeviceList : List<DeviceInstance> { }
    public class DeviceObjectList : List<DeviceObjectInstance> { }

    public struct InputRange
    {
        public int Min, Max;

        public InputRange(int min, int max)
        {
            Min = min;
            Max = max;
        }
    }

    public class DeviceProperties
    {
        /// <summary>
        /// The range is dropped in this stub; in DirectInput it sets the range that an axis reports
        /// its values in.
        /// </summary>
        public void SetRange(ParameterHow how, int obj, InputRange range) { }
    }

    public struct MouseState
    {
        byte[] buttons;

        internal MouseState(int x, int y, int z, byte[] buttons)
        {
            X = x;
            Y = y;
            Z = z;
            this.buttons = buttons;
        }

        public int X { get; }
        public int Y { get; }
        public int Z { get; }
        public byte[] GetMouseButtons() => (byte[])(buttons ?? new byte[8]).Clone();
    }

    public struct JoystickState
    {
        public int X { get; }
        public int Y { get; }
        public int Z { get; }
        public int Rx { get; }
        public int Ry { get; }
        public int Rz { get; }

        // Every point-of-view hat centred (-1).
        public int[] GetPointOfView() => new[] { -1, -1, -1, -1 };
    }

    public class KeyboardState
    {
        readonly bool[] keys;

        internal KeyboardState(bool[] keys)
        {
            this.keys = (bool[])keys.Clone();
        }

        public bool this[Key key] => keys[(int)key];
    }

    public static class Manager
    {
        // The system keyboard and mouse are attached; no game controller is.
        public static DeviceList GetDevices(DeviceClass deviceClass, EnumDevicesFlags flags)
        {
            var list = new DeviceList();
            if (deviceClass == DeviceClass.All || deviceClass == DeviceClass.Keyboard)
                list.Add(new DeviceInstance { InstanceGuid = SystemGuid.Keyboard });
            if (deviceClass == DeviceClass.All || deviceClass == DeviceClass.Pointer)
                list.Add(new DeviceInstance { InstanceGuid = SystemGuid.Mouse });
            return list;
        }
    }

    public class Device : IDisposable
    {
        readonly bool[] keys = new bool[256];
        MouseState mouse;
        bool acquired;

        /// <summary>
        /// The GUID is ignored, so every device in this stub holds both keyboard and mouse state,
        /// while DirectInput creates the device the GUID names.
        /// </summary>
        public Device(Guid deviceGuid) { }

        /// <summary>
        /// Always empty in this stub; DirectInput lists the device's buttons and axes here.
        /// </summary>
        public DeviceObjectList Objects { get; } = new DeviceObjectList();
        public DeviceProperties Properties { get; } = new DeviceProperties();

        /// <summary>
        /// Both calls do nothing in this stub, so Acquire succeeds with no data format set, while
        /// DirectInput will not acquire a device before SetDataFormat.
        /// </summary>
        public void SetCooperativeLevel(Control control, CooperativeLevelFlags flags) { }
        public void SetDataFormat(DeviceDataFormat format) { }
        public void Acquire() => acquired = true;
        public void Unacquire() => acquired = false;
        public void Poll() => CheckAcquired();
        public void Dispose() => acquired = false;

        public MouseState CurrentMouseState
        {
            get
            {
                CheckAcquired();
                return mouse;
            }
        }

        public JoystickState CurrentJoystickState
        {
            get
            {
                CheckAcquired();
                return new JoystickState();
            }
        }

        public KeyboardState GetCurrentKeyboardState()
        {
            CheckAcquired();
            return new KeyboardState(keys);
        }

        public void SetMouseState(int x, int y, int z, byte[] buttons) => mouse = new MouseState(x, y, z, (byte[])buttons.Clone());
        public void SetKeyState(Key key, bool down) => keys[(int)key] = down;

        void CheckAcquired()
        {
            if (!acquired)
                throw new NotAcquiredException();
        }
    }
}
