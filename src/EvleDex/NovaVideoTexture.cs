/*
 * Plays a video file into a Direct3D texture through a native renderer handle, where 0 means no
 * renderer and turns every other method into a no-op. The constructor marks the loaded texture as
 * video, copies the data to a temp file and creates the renderer. It then makes a managed A8R8G8B8
 * texture of the video's size and hands it to the loaded texture only if the device produced
 * exactly that. Invalidate and Validate forward to the renderer. CheckMovieStatus passes the
 * internal texture to the native status check.
 */
using System;
using Microsoft.DirectX.Direct3D;

namespace EvleDex
{
	public class NovaVideoTexture : IDisposable
	{
		private NovaLoadedTexture loadedTexture = null;
		private int videoRenderer = 0;
		private string videoFile = "";
		private Texture internalTexture = null;

		public NovaVideoTexture(string path, NovaLoadedTexture loadedTexture)
		{
			this.loadedTexture = loadedTexture;
			this.loadedTexture.IsVideo = true;

			loadedTexture.VideoTexture = this;

			// Make a temp copy to play with
			videoFile = NovaResourceManager.LoadDataAsTempFile(path);
			videoRenderer = NovaInteropTools.CreateTextureVideoRender(videoFile);

			try
			{
				if (videoRenderer != 0)
				{
					// Create texture
					int width = NovaInteropTools.GetTextureVideoRenderWidth(videoRenderer);
					int height = NovaInteropTools.GetTextureVideoRenderHeight(videoRenderer);

					internalTexture = new Texture(DranoLiaCore.D3DDevice, width, height, 1, Usage.None, Format.A8R8G8B8, Pool.Managed);
					SurfaceDescription desc = internalTexture.GetLevelDescription(0);

					// The device can create a texture differing from the request. Any difference
					// in format, width or height releases both the renderer and the texture and
					// zeroes the handle.
					if ((desc.Format != Format.A8R8G8B8) || (desc.Width != width) || (desc.Height != height))
					{
						NovaInteropTools.DisposeTextureVideoRender(videoRenderer);
						internalTexture.Dispose();
						internalTexture = null;
						videoRenderer = 0;
					}
					else
						loadedTexture.Texture = internalTexture;
				}

				// Validate runs even after a failed setup; the zero handle makes it do nothing.
				Validate();
			}
			catch
			{
				// Any failure releases the renderer and leaves the handle at 0, so later calls
				// become no-ops.
				if (videoRenderer != 0)
					NovaInteropTools.DisposeTextureVideoRender(videoRenderer);
				videoRenderer = 0;
			}
		}

		internal void Invalidate()
		{
			if (videoRenderer != 0)
				NovaInteropTools.InvalidateTextureVideoRender(videoRenderer);
		}

		internal void Validate()
		{
			if (videoRenderer != 0)
				NovaInteropTools.ValidateTextureVideoRender(videoRenderer);
		}

		internal void CheckMovieStatus()
		{
			if (videoRenderer == 0)
				return;

			NovaInteropTools.CheckTextureVideoRenderStatus(videoRenderer, internalTexture);
		}

		/// <summary>
		/// Only the native renderer is released, and the handle is zeroed so a second call does
		/// nothing.
		/// </summary>
		public void Dispose()
		{
			if (videoRenderer != 0)
				NovaInteropTools.DisposeTextureVideoRender(videoRenderer);
			videoRenderer = 0;
		}
	}
}
