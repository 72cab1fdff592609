/*
 * Renders a full-screen black-and-white effect whose strength is set by a single float, level,
 * which starts at 256. The constructor loads the effect from an embedded resource name and looks
 * up its "level" parameter once. Render binds the render texture, pushes level into the effect,
 * and draws through the base class once per effect pass, between BeforeRender and AfterRender. The
 * post process counts as supported only when a technique was chosen and the device has vertex
 * shader 1.1 and pixel shader 2.0. LoadMXB and SaveMXB store level as one float.
 */
using System;
using System.ComponentModel;

using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace EvleDex
{
	/// <summary>
	/// Blacknwhite post process class
	/// </summary>
	public class NovaBlacknWhitePostProcess : NovaPostProcess
	{
		private float level = 256.0f;

		/// <summary>
		/// Get or set the level for conversion
		/// </summary>
		public float Level
		{
			get
			{
				return this.level;
			}

			set
			{
				this.level = value;
			}
		}

		EffectHandle levelHandle = null;

		protected internal NovaBlacknWhitePostProcess(NovaScene parentScene)
			:base(parentScene, "EvleDex.Special_Effects.PostProcess.Fx.blacknwhite.fx",null)
		{
			// The handle is looked up once here and reused by Render on every frame.
			this.levelHandle = this.Effect.GetParameter(null,"level");
		}

		/// <summary>
		/// Determine if the post process is supported on the client
		/// </summary>
		[Category("Infos")]
		public override bool IsSupported
		{
			get
			{
				if(this.ActiveTechnique==null)
					return false;
				if(DranoLiaCore.VertexShaderVersion<new Version(1,1))
					return false;
				if(DranoLiaCore.PixelShaderVersion<new Version(2,0))
					return false;
				return true;
			}
		}

		public override void Render(BeginRenderDelegate renderFunction)
		{
			int				stage=0;
			// stage is passed by reference, so the second call works on the stage value the first
			// call leaves, with no texture and operation None.
			EvleDex.DranoLiaCore.SetTexture(ref stage,this.RenderTexture,DranoLiaCore.NovaTextureOperations.Diffuse);
			EvleDex.DranoLiaCore.SetTexture(ref stage, null, DranoLiaCore.NovaTextureOperations.None);

			this.BeforeRender();
			// level is set before Begin so every pass reads the current value; DoNotSaveState
			// means End does not restore device state the effect changed.
			this.Effect.SetValue(levelHandle,this.level);
			int passes = this.Effect.Begin(FX.DoNotSaveState);
			for (int i = 0; i < passes; i++)
			{
				this.Effect.BeginPass(i);

				// The base class draws once inside each pass, so a two-pass effect draws twice.
				base.Render(renderFunction);

				this.Effect.EndPass();
			}
			this.Effect.End();
			this.AfterRender();
		}

		public override void LoadMXB(System.IO.BinaryReader reader)
		{
			// Exactly one float is read, in the same order SaveMXB writes it.
			this.level = reader.ReadSingle();
		}

		public override void SaveMXB(System.IO.BinaryWriter writer)
		{
			writer.Write(this.level);
		}
	}
}
