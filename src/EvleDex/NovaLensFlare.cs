/*
 * Draws a set of flares for a light emitter, sharing a single layout across every flare.
 * EvalScreenPosition projects the emitter to screen pixels and decides visibility. Render fades
 * all flares as the emitter moves past the screen edge, and places each one on the line from the
 * emitter through the screen center. Setting Emitter creates the layout, so it must happen before
 * Render, Validate, Invalidate or Dispose.
 */
using System;
using System.Collections.Generic;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX;
using System.Drawing.Design;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms.Design;

namespace EvleDex
{
	public class NovaLensFlare : IDisposable
	{
		private List<NovaFlare> flares = new List<NovaFlare>();
		private NovaLayout layout = null;
		private bool visible = true;
		/// <summary>
		/// Margin in pixels beyond the render area within which the flare stays visible while
		/// fading out.
		/// </summary>
		private float borderLimit = 300.0f;
		private int positionX = 0;
		private int positionY = 0;
		private NovaLight emitter = null;
		object tag = null;

		public NovaLensFlare()
		{
		}

		public float BorderLimit
		{
			get
			{
				return borderLimit;
			}
			set
			{
				borderLimit = value;
			}
		}

		[Browsable(false)]
		public List<NovaFlare> Flares
		{
			get
			{
				return flares;
			}
		}

		internal NovaLight Emitter
		{
			get
			{
				return emitter;
			}
			set
			{
				emitter = value;

				// The old layout lets go of the last flare's texture first: the flare keeps it.
				if (layout != null)
				{
					layout.Texture = null;
					layout.Dispose();
				}

				layout = new NovaLayout(emitter.ParentScene);
				layout.Effect = NovaLayout.LayoutEffects.SourceOne;
			}
		}

		public bool Visible
		{
			get
			{
				return visible;
			}
			set
			{
				visible = value;
			}
		}

		[Browsable(false)]
		public object Tag
		{
			get
			{
				return tag;
			}
			set
			{
				tag = value;
			}
		}

		/// <summary>
		/// The caller supplies the flare count. The border limit is read as an int, so a fractional
		/// value set through the property does not survive a save and load. Each flare is added to
		/// the list before its data is read.
		/// </summary>
		public void LoadMXB(BinaryReader reader, int count)
		{
			borderLimit = reader.ReadInt32();
			for (int iFlare = 0; iFlare < count; iFlare++)
			{
				NovaFlare flare = new NovaFlare();
				flares.Add(flare);
				flare.LoadMXB(reader);
			}
		}

		public void SaveMXB(BinaryWriter writer, NovaScene.SaveOptions options)
		{
			// The count is written as a short, and the border limit follows only when there is at
			// least one flare.
			writer.Write((short)Flares.Count);

			if (Flares.Count > 0)
			{
				writer.Write((int)borderLimit);
				foreach (NovaFlare flare in flares)
				{
					flare.SaveMXB(writer, options, emitter.ParentScene);
				}
			}
		}

		internal void EvalScreenPosition()
		{
			Vector3 pos = emitter.GlobalPosition;
			// Project turns the world position into screen pixels using the scene's viewport,
			// projection and view matrices; the world matrix is identity because GlobalPosition is
			// already in world space.
			pos.Project(emitter.ParentScene.Viewport, emitter.ParentScene.ProjectionMatrix, emitter.ParentScene.ViewMatrix, Matrix.Identity);

			positionX = (int)pos.X;
			positionY = (int)pos.Y;

			pos = emitter.GlobalPosition;
			// Projection alone does not reject points behind the camera, so the view-space Z is
			// checked separately: only positive Z counts as in front.
			pos.TransformCoordinate(emitter.ParentScene.ViewMatrix);
			visible = false;

			if (pos.Z > 0.0f)
			{
				if ((positionX > -borderLimit) && (positionX < DranoLiaCore.RenderWidth + borderLimit))
				{
					if ((positionY > -borderLimit) && (positionY < DranoLiaCore.RenderHeight + borderLimit))
						visible = true;
				}
			}
		}

		internal void Render()
		{
			float mult;
			int diffX;
			if (positionX < 0)
				diffX = -positionX;
			else
				if (positionX > DranoLiaCore.RenderWidth)
					diffX = positionX - DranoLiaCore.RenderWidth;
				else
					diffX = 0;

			int diffY;
			if (positionY < 0)
				diffY = -positionY;
			else
				if (positionY > DranoLiaCore.RenderHeight)
					diffY = positionY - DranoLiaCore.RenderHeight;
				else
					diffY = 0;

			// The larger overshoot past either screen edge drives the fade: with borderLimit 300
			// and positionX -150, dist is 150, mult is 0.5 and alpha becomes 127.
			float dist = diffX > diffY ? diffX : diffY;

			if (dist > borderLimit)
				dist = borderLimit;

			mult = 1.0f - dist / borderLimit;

			int cx = DranoLiaCore.RenderWidth / 2;
			int cy = DranoLiaCore.RenderHeight / 2;

			int toCenterX = cx - positionX;
			int toCenterY = cy - positionY;

			float x, y;
			int alpha;

			foreach (NovaFlare flare in flares)
			{
				alpha = (int)(255 * mult);

				if (alpha < 0)
					continue;

				if (alpha > 255)
					alpha = 255;

				// Position scales the vector from center to emitter: 0 puts the flare at the
				// center, 1 on the emitter, -1 mirrored across the center. With an 800x600 render
				// and the emitter at (100,100), position -1 gives (700,500).
				x = cx - toCenterX * flare.Position;
				y = cy - toCenterY * flare.Position;

				layout.Texture = flare.Texture;
				// Alpha goes into the top byte and is OR'd with the flare color, so the low 24
				// bits of Color give the RGB.
				layout.Color = (alpha << 24) | flare.Color;

				if (layout.Prepare(x, y, flare.Size))
					layout.Render();
			}
		}

		internal void Invalidate()
		{
			layout.Clean();
		}

		internal void Validate()
		{
			layout.Create();
		}

		public void Dispose()
		{
			foreach (NovaFlare flare in flares)
			{
				flare.Dispose();
			}

			layout.Dispose();
		}
	}
}
