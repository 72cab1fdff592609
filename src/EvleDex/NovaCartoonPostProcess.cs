using System;
using System.IO;
using System.ComponentModel;
using Microsoft.DirectX.Direct3D;

namespace EvleDex
{
	/// <summary>
	/// Post Process effect allowing member's scene to have a cartoon smoothion-based look.
	/// </summary>
	/// <seealso cref="NovaScene">NovaScene</seealso>
	public class NovaCartoonPostProcess:NovaPostProcess
	{
		#region Internal Variables	
		private EffectHandle			quadScreenSizeHandle=null;
		private EffectHandle			pixelsHandle=null;
		private EffectHandle			thresholdHandle=null;		
		float							pixels=1;
		float							threshold=1;
		#endregion

		#region Properties
		public float Pixels
		{
			get
			{
				return pixels;
			}
			set
			{
				pixels=value;
			}
		}
		
		public float Threshold
		{
			get
			{
				return threshold;
			}
			set
			{
				threshold=value;
			}
		}
		#endregion

		#region Constructor
		protected internal NovaCartoonPostProcess(NovaScene parentScene):base(parentScene,"EvleDex.Special_Effects.PostProcess.Fx.cartoon.fx")
		{
			quadScreenSizeHandle=Effect.GetParameter(null,"QuadScreenSize");
			pixelsHandle=Effect.GetParameter(null,"NPixels");
			thresholdHandle=Effect.GetParameter(null,"Threshold");
		}
		#endregion
		
		#region Public methods
		/// <summary>
		/// Indictes whether this <see cref="NovaPostProcess">post process object</see> is supported by the actual <see cref="DranoLiaCore">graphic card</see>.
		/// </summary>
		[Category("Infos")]
		public override bool IsSupported
		{
			get
			{
				// Requires a valid technique, vertex shader 1.1 and pixel shader 2.0.
				if(ActiveTechnique==null)
					return false;
                else if(DranoLiaCore.VertexShaderVersion < new Version(1,1))
                    return false;
                else if(DranoLiaCore.PixelShaderVersion < new Version(2,0))
                    return false;
				
				return true;
			}
		}
		
		/// <summary>
		/// Renders the effect, drawing it over entire screen. <seealso cref="BeginRender"/> and <seealso cref="EndRender"/> should have been called before.
		/// </summary>
		/// <seealso cref="BeginRender"/>
		/// <seealso cref="EndRender"/>
		public override void Render(BeginRenderDelegate renderFunction)
		{
			int texNum=0;
			// Binds the scene render to the first stage, then uses a null texture to end the stage
			// chain.
			DranoLiaCore.SetTexture(ref texNum,RenderTexture,DranoLiaCore.NovaTextureOperations.Diffuse);
			DranoLiaCore.SetTexture(ref texNum,null,DranoLiaCore.NovaTextureOperations.None);
			
			Effect.SetValue(pixelsHandle,pixels);
			Effect.SetValue(thresholdHandle,threshold);

			// The shader receives the render size in pixels, needed to step between neighbouring
			// pixels.
			float[] screenSize={DranoLiaCore.RenderWidth,DranoLiaCore.RenderHeight};
			Effect.SetValue(quadScreenSizeHandle,screenSize);
			
			BeforeRender();
			
			// Render active technique
			int passes=Effect.Begin(FX.DoNotSaveState);
			
			for(int pass=0;pass < passes;pass++)
			{
				Effect.BeginPass(pass);
				base.Render(renderFunction);
				Effect.EndPass();
			}		
			
			Effect.End();
			
			AfterRender();			
		}
		
		public override void LoadMXB(BinaryReader reader)
		{
			// Order is pixels then threshold, both Single, matching SaveMXB.
			pixels=reader.ReadSingle();
			threshold=reader.ReadSingle();
		}
		
		public override void SaveMXB(BinaryWriter writer)
		{
			writer.Write(pixels);
			writer.Write(threshold);
		}
		#endregion
	}
}
