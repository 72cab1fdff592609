/*
 * Applies a bloom effect as a post process, using the scene already drawn into the base class's
 * render texture. A multi-pass effect writes through two quarter-size textures. Render binds every
 * effect parameter once, then switches the render target before each pass: downTexture for pass 0,
 * blurTexture for pass 1, downTexture again for pass 2. Pass 3 ends the offscreen target and calls
 * the caller's render function. Validate keeps the quarter-size textures in step with the render
 * size. LoadMXB and SaveMXB read and write the five tuning floats in the same order.
 */
using System;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace EvleDex
{
	public class NovaBloomPostProcess : NovaPostProcess
	{
		private EffectHandle sceneTextureHandle = null;
		private EffectHandle downTextureHandle = null;
		private EffectHandle blurTextureHandle = null;
		private EffectHandle sceneIntensityHandle = null;
		private EffectHandle glowIntensityHandle = null;
		private EffectHandle hlIntensityHandle = null;
		private EffectHandle hlThresholdHandle = null;
		private EffectHandle blurWidthHandle = null;
		private EffectHandle windowSizeHandle = null;

		private NovaTexture downTexture = null;
		private NovaTexture blurTexture = null;

		private float sceneIntensity = 1.0f;
		private float glowIntensity = 1.0f;
		private float hlIntensity = 1.0f;
		private float hlThreshold = 1.0f;
		private float blurWidth = 1.0f;

		public float BlurWidth
		{
			get
			{
				return blurWidth;
			}
			set
			{
				blurWidth = value;
			}
		}

		public float GlowIntensity
		{
			get
			{
				return glowIntensity;
			}
			set
			{
				glowIntensity = value;
			}
		}

		public float SceneIntensity
		{
			get
			{
				return sceneIntensity;
			}
			set
			{
				sceneIntensity = value;
			}
		}

		public float HighLightsIntensity
		{
			get
			{
				return hlIntensity;
			}
			set
			{
				hlIntensity = value;
			}
		}

		public float HighLightsThreshold
		{
			get
			{
				return hlThreshold;
			}
			set
			{
				hlThreshold = value;
			}
		}

		protected internal NovaBloomPostProcess(NovaScene parentScene)
			: base(parentScene, "EvleDex.Special_Effects.PostProcess.Fx.bloom.fx", null)
		{
			sceneIntensityHandle = Effect.GetParameter(null, "SceneIntensity");
			glowIntensityHandle = Effect.GetParameter(null, "GlowIntensity");
			hlIntensityHandle = Effect.GetParameter(null, "HighlightIntensity");
			hlThresholdHandle = Effect.GetParameter(null, "HighlightThreshold");
			blurWidthHandle = Effect.GetParameter(null, "BlurWidth");
			windowSizeHandle = Effect.GetParameter(null, "WindowSize");

			sceneTextureHandle = Effect.GetParameter(null, "SceneMap");
			downTextureHandle = Effect.GetParameter(null, "DownsampleMap");
			blurTextureHandle = Effect.GetParameter(null, "BlurMap");

			// Both intermediate textures are a quarter of the render size in each dimension, using
			// integer division: 1024x768 gives 256x192, and a width of 1023 truncates to 255.
			downTexture = new NovaTexture(DranoLiaCore.RenderWidth / 4, DranoLiaCore.RenderHeight / 4, true);
			blurTexture = new NovaTexture(DranoLiaCore.RenderWidth / 4, DranoLiaCore.RenderHeight / 4, true);
		}

		/// <summary>
		/// The finalizer runs the same Dispose as explicit disposal; Dispose nulls each texture
		/// after releasing it, so a second call skips them.
		/// </summary>
		~NovaBloomPostProcess()
		{
			Dispose();
		}

		/// <summary>
		/// Support requires an active technique and at least shader model 2.0 for both vertex and
		/// pixel shaders; a device reporting pixel shader 1.4 yields false.
		/// </summary>
		public override bool IsSupported
		{
			get
			{
				if (ActiveTechnique == null)
					return false;

				if (DranoLiaCore.VertexShaderVersion < new Version(2, 0))
					return false;

				if (DranoLiaCore.PixelShaderVersion < new Version(2, 0))
					return false;

				return true;
			}
		}

		/// <summary>
		/// After the base revalidates, the textures are resized to the current render size, so they
		/// match the windowSize that Render computes from the same quarter dimensions.
		/// </summary>
		protected internal override void Validate()
		{
			base.Validate();

			downTexture.MapSizeX = DranoLiaCore.RenderWidth / 4;
			downTexture.MapSizeY = DranoLiaCore.RenderHeight / 4;

			blurTexture.MapSizeX = DranoLiaCore.RenderWidth / 4;
			blurTexture.MapSizeY = DranoLiaCore.RenderHeight / 4;
		}

		public override void Render(NovaPostProcess.BeginRenderDelegate renderFunction)
		{
			BeforeRender();

			int nPasses = Effect.Begin(FX.None);
			// The division is done on integers before conversion to float, so a 1023-pixel width
			// gives 255.0, the same size the textures were given.
			float[] windowSize = { DranoLiaCore.RenderWidth / 4, DranoLiaCore.RenderHeight / 4 };

			// All parameters are set after Effect.Begin and before the first BeginPass, so every
			// pass sees the same values.
			Effect.SetValue(windowSizeHandle, windowSize);
			Effect.SetValue(sceneTextureHandle, RenderTexture.DirectXTexture);
			Effect.SetValue(downTextureHandle, downTexture.DirectXTexture);
			Effect.SetValue(blurTextureHandle, blurTexture.DirectXTexture);
			Effect.SetValue(sceneIntensityHandle, sceneIntensity);
			Effect.SetValue(glowIntensityHandle, glowIntensity);
			Effect.SetValue(hlIntensityHandle, hlIntensity);
			Effect.SetValue(hlThresholdHandle, hlThreshold);
			Effect.SetValue(blurWidthHandle, blurWidth);

			// Each case ends the target used by the previous pass before beginning the next one;
			// passes beyond index 3 change no target and draw into whatever is current.
			for (int iPass = 0; iPass < nPasses; iPass++)
			{
				switch (iPass)
				{
					case 0:
						downTexture.BeginRender();
						break;

					case 1:
						downTexture.EndRender();
						blurTexture.BeginRender();
						break;

					case 2:
						blurTexture.EndRender();
						downTexture.BeginRender();
						break;

					case 3:
						downTexture.EndRender();
						// In the final pass the offscreen target has been ended and the caller's
						// render function runs before the pass draws.
						renderFunction();
						break;
				}

				// The viewport is recomputed before each pass, after that pass's render target has
				// been switched.
				ParentScene.ComputeViewport();

				Effect.BeginPass(iPass);
				base.Render(renderFunction);
				Effect.EndPass();
			}

			Effect.End();

			AfterRender();
		}

		public override bool NeedRenderTargetChanges
		{
			get
			{
				return true;
			}
		}

		/// <summary>
		/// Field order must match SaveMXB: scene intensity, glow intensity, highlight intensity,
		/// highlight threshold, blur width, five 4-byte floats or 20 bytes in all.
		/// </summary>
		public override void LoadMXB(System.IO.BinaryReader reader)
		{
			sceneIntensity = reader.ReadSingle();
			glowIntensity = reader.ReadSingle();
			hlIntensity = reader.ReadSingle();
			hlThreshold = reader.ReadSingle();
			blurWidth = reader.ReadSingle();
		}

		public override void SaveMXB(System.IO.BinaryWriter writer)
		{
			writer.Write(sceneIntensity);
			writer.Write(glowIntensity);
			writer.Write(hlIntensity);
			writer.Write(hlThreshold);
			writer.Write(blurWidth);
		}

		/// <summary>
		/// The base is disposed first, then each texture, with null checks so explicit disposal
		/// followed by the finalizer does not release a texture twice.
		/// </summary>
		public override void Dispose()
		{
			base.Dispose();

			if (downTexture != null)
			{
				downTexture.Dispose();
				downTexture = null;
			}

			if (blurTexture != null)
			{
				blurTexture.Dispose();
				blurTexture = null;
			}
		}
	}
}
