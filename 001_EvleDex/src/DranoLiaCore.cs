using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace EvleDex
{
    /// <summary>
    /// The engine core: the Direct3D device on the host's window, its capabilities, the cached
    /// render states, the texture stages and pool, the current camera matrices and the frame clock.
    /// </summary>
    public static class DranoLiaCore
    {
        #region Device
        private static Device device = null;

        /// <summary>
        /// The one Direct3D device, created by <see cref="Launch"/>.
        /// </summary>
        public static Device D3DDevice
        {
            get { return device; }
        }

        /// <summary>
        /// The same device as <see cref="D3DDevice"/>.
        /// </summary>
        public static Device Direct3DDevice
        {
            get { return device; }
        }

        /// <summary>
        /// Starts the engine on the host's window: creates the device on it, with a back buffer of
        /// the window's client size.
        /// </summary>
        public static void Launch(Control window)
        {
            PresentParameters presentParams = new PresentParameters();
            presentParams.Windowed = true;
            presentParams.SwapEffect = SwapEffect.Discard;
            presentParams.EnableAutoDepthStencil = true;
            presentParams.AutoDepthStencilFormat = DepthFormat.D24S8;
            presentParams.BackBufferWidth = Math.Max(1, window.ClientSize.Width);
            presentParams.BackBufferHeight = Math.Max(1, window.ClientSize.Height);
            presentParams.BackBufferFormat = Format.X8R8G8B8;
            presentParams.DeviceWindow = window;

            device = new Device(0, DeviceType.Hardware, window, CreateFlags.HardwareVertexProcessing, presentParams);
            frames = 0;
            timeRender = previousTimeRender = DateTime.Now;
        }
        #endregion

        #region Options
        private static Vector3 upVector = new Vector3(0, 1, 0);

        /// <summary>
        /// World up, used by the look-at matrices.
        /// </summary>
        public static Vector3 UpVector
        {
            get { return upVector; }
        }

        /// <summary>
        /// In simulation mode, reading an entity's GlobalPosition computes its world matrix first.
        /// </summary>
        public static bool SimulationMode { get; set; }
        #endregion

        #region Frame clock
        private static int frames = 0;
        private static DateTime timeRender = DateTime.Now;
        private static DateTime previousTimeRender = DateTime.Now;

        /// <summary>
        /// Frame counter: the frame ID with which world matrices are computed.
        /// </summary>
        public static int Frames
        {
            get { return frames; }
        }

        /// <summary>
        /// Time of the current frame.
        /// </summary>
        public static DateTime TimeRender
        {
            get { return timeRender; }
        }

        /// <summary>
        /// Time of the previous frame.
        /// </summary>
        public static DateTime PreviousTimeRender
        {
            get { return previousTimeRender; }
        }

        /// <summary>
        /// Starts a new frame: the counter moves on and the frame times shift.
        /// </summary>
        internal static void NewFrame()
        {
            frames++;
            previousTimeRender = timeRender;
            timeRender = DateTime.Now;
        }
        #endregion
    }
}
