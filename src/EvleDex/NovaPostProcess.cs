using System;
using System.IO;
using System.Windows.Forms;
using System.ComponentModel;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using System.Reflection;

namespace EvleDex
{
	/// <summary>
	/// Base class of all post process effects: should not be instanciated by itself.
	/// </summary>
	public abstract class NovaPostProcess:IDisposable
	{
		#region Delegates Definitions
		public delegate bool BeginRenderDelegate();
		#endregion
		
		#region Internal Variables
		Microsoft.DirectX.Direct3D.Effect effect=null;
		Microsoft.DirectX.Direct3D.EffectHandle activeTechnique=null;
		string compilationErrors="";
		VertexBuffer vb=null;
		NovaTexture renderTexture=null;						
		NovaScene parentScene=null;								
		object tag=null;		
		#endregion
									
		#region Properties
		/// <summary>
		/// This property is helpful to tag a <see cref="NovaPostProcess">post process</see> with any object.
		/// </summary>
		[Browsable(false)]
		public object Tag
		{
			get
			{
				return tag;
			}
			set
			{
				tag=value;
			}
		}
		
		protected VertexBuffer VB
		{
			get
			{
				return vb;
			}
			set
			{
				vb=value;
			}
		}
		
		protected NovaScene ParentScene
		{
			get
			{
				return parentScene;
			}
			set
			{
				parentScene=value;
			}
		}
		
		protected string CompilationErrors
		{
			get
			{
				return compilationErrors;
			}
			set
			{
				compilationErrors=value;
			}
		}
		
		protected EffectHandle ActiveTechnique
		{
			get
			{
				return activeTechnique;
			}
			set
			{
				activeTechnique=value;
			}
		}
		
		protected Microsoft.DirectX.Direct3D.Effect Effect
		{
			get
			{
				return effect;
			}
			set
			{
				effect=value;
			}
		}
		
		/// <summary>
		/// Texture containing this post process' render.
		/// </summary>
		[Browsable(false)]
		public NovaTexture RenderTexture
		{
			get
			{
				return renderTexture;
			}
		}
		#endregion
						
		#region Constructor
		protected internal NovaPostProcess(NovaScene parentScene,string resource):this(parentScene,resource,null)
		{
		}
		
		protected internal NovaPostProcess(NovaScene parentScene,string resource,Assembly locatedAssembly)
		{			
			this.parentScene=parentScene;
			
			// Loads effect
			Stream stream=null;
			
			// Looks for the effect resource in the given assembly first, then in the engine
			// assembly, then in the entry assembly.
			if(locatedAssembly!=null)
				stream=locatedAssembly.GetManifestResourceStream(resource);
			if(stream==null)
				stream=Assembly.GetExecutingAssembly().GetManifestResourceStream(resource);
			if(stream==null)
				stream=Assembly.GetEntryAssembly().GetManifestResourceStream(resource);

			// Compiler messages go to compilationErrors. The stream is closed right after because
			// the effect no longer needs it.
			effect=Microsoft.DirectX.Direct3D.Effect.FromStream(DranoLiaCore.D3DDevice,stream,null,null,ShaderFlags.PartialPrecision,null,out compilationErrors);
			stream.Close();
			
			// Creates VB
			vb=CreateQuadVertexBuffer();			
			SelectActiveTechnique();

			renderTexture=new NovaTexture(DranoLiaCore.RenderWidth,DranoLiaCore.RenderHeight,true);
		}

		/// <summary>
		/// Creates a vertexBuffer of 4 custom vertices occupying entire screen. Usefull to use as a base to use post process as a 3D object's texture.
		/// </summary>
		/// <returns></returns>
		public static VertexBuffer CreateQuadVertexBuffer()
		{
			// Four vertices of position plus one texture coordinate: x, y, z, u, v.
			VertexBuffer vb=new VertexBuffer(DranoLiaCore.D3DDevice,4*CustomVertex.PositionTextured.StrideSize, Usage.None,VertexFormats.Position | VertexFormats.Texture1, Pool.Managed);
            GraphicsStream stm = vb.Lock(0, 0, LockFlags.None);
			// The corners cover clip space from -1 to 1, drawn as a two-triangle strip. V is
			// flipped, so top y=1 maps to v=0.
			stm.Write(-1f);stm.Write(-1f);stm.Write(0);stm.Write(0);stm.Write(1f);
			stm.Write(-1f);stm.Write(1f);stm.Write(0);stm.Write(0);stm.Write(0);
			stm.Write(1f);stm.Write(-1f);stm.Write(0);stm.Write(1f);stm.Write(1f);
			stm.Write(1f);stm.Write(1f);stm.Write(0);stm.Write(1f);stm.Write(0);
			vb.Unlock();
            
			return vb;
		}
		
        /// <summary>
        /// Destructor.
        /// </summary>
        ~NovaPostProcess()
        {
            // The finalizer calls Dispose, which releases Direct3D objects from the finalizer
            // thread.
            this.Dispose();
        }
		#endregion

		#region Mapping
		public virtual void LoadMXB(BinaryReader reader)
		{
		}
		
		public virtual void SaveMXB(BinaryWriter writer)
		{
		}
		#endregion
		
		#region Public Methods		
		/// <summary>
		/// Indictes whether this <see cref="NovaPostProcess">post process object</see> is supported by the actual <see cref="DranoLiaCore">graphic card</see>.
		/// </summary>
		[Browsable(false)]
		public virtual bool IsSupported
		{
			get
			{
				return false;
			}
		}
		
		/// <summary>
		/// Indictes whether this <see cref="NovaPostProcess">post process</see> modifies render target.
		/// </summary>
		[Browsable(false)]
		public virtual bool NeedRenderTargetChanges
		{
			get
			{
				return false;
			}
		}
		
		protected internal virtual void Validate()
		{
			effect.OnResetDevice();
			this.renderTexture.MapSizeX=DranoLiaCore.RenderWidth;
			this.renderTexture.MapSizeY=DranoLiaCore.RenderHeight;
		}
		
		protected internal virtual void Invalidate()
		{
			effect.OnLostDevice();
		}				
		
		/// <summary>
		/// Should not be used.
		/// </summary>
		internal void SelectActiveTechnique()
		{
			// Picks the first technique the device can run. It stays null when none is valid, and
			// IsSupported reports false in that case.
			activeTechnique=effect.FindNextValidTechnique(null);
            if(activeTechnique!=null)
                effect.Technique=activeTechnique;
		}
		
		/// <summary>
		/// Use this method to allocate memory and other resources must be allocated before rendering to texture. <seealso cref="EndRender"/>.
		/// </summary>
		public void BeginRender()
		{
			// Rebuilds the render texture when the back buffer size differs, so the copy keeps the
			// screen resolution.
			if(renderTexture.MapSizeX!=DranoLiaCore.BackBufferWidth
				|| renderTexture.MapSizeY!=DranoLiaCore.BackBufferHeight)
			{
				renderTexture.LoadedTexture.Invalidate();
				this.renderTexture.MapSizeX=DranoLiaCore.D3DDevice.PresentationParameters.BackBufferWidth;
				this.renderTexture.MapSizeY=DranoLiaCore.D3DDevice.PresentationParameters.BackBufferHeight;
				renderTexture.LoadedTexture.Validate();
			}
			
			renderTexture.BeginRender();			
		}
		
		/// <summary>
		/// Use this method to copy all stuff to memory after rendering to texture. <seealso cref="BeginRender"/>.
		/// </summary>
		public void EndRender()
		{
			renderTexture.EndRender();
		}
						
		/// <summary>
		/// Common instructions to apply before applying rendering TO this Effect (i.e. at stage 1).
		/// </summary>
		protected void BeforeRender()
		{
			DranoLiaCore.FVF=VertexFormats.Position | VertexFormats.Texture1;
			DranoLiaCore.FillMode=FillMode.Solid;
			DranoLiaCore.CullMode=Cull.None;
			
			// The quad must ignore depth and blending so it fully overwrites the target.
			// AfterRender turns these back on, but not AlphaTest.
			DranoLiaCore.DepthBuffer=false;
			DranoLiaCore.DepthWrite=false;
			DranoLiaCore.AlphaBlend=false;
			DranoLiaCore.AlphaTest=false;
			
			DranoLiaCore.SetVertexBuffer(vb,CustomVertex.PositionTextured.StrideSize);
			
			// Resets eight texture stages to plain coordinates, so earlier texture transforms
			// cannot distort the quad's sampling.
			for(int stage=0;stage < 8;stage++)
			{
				DranoLiaCore.D3DDevice.TextureState[stage].TextureTransform=TextureTransform.Disable;
				DranoLiaCore.D3DDevice.TextureState[stage].TextureCoordinateIndex=stage;
			}
		}
		
		/// <summary>
		/// Common instructions to apply after applying rendering TO this Effect (i.e. at stage 1).
		/// </summary>
		protected void AfterRender()
		{
			DranoLiaCore.DepthBuffer=true;
			DranoLiaCore.DepthWrite=true;
			DranoLiaCore.AlphaBlend=true;
			
			DranoLiaCore.ResetTexturesCaches();			
		}
		
		/// <summary>
		/// This method immediately draws the full screen quad.
		/// </summary>		
		public virtual void Render(BeginRenderDelegate renderFunction)
		{
			// Draws two triangles from the strip buffer bound in BeforeRender.
			DranoLiaCore.D3DDevice.DrawPrimitives(PrimitiveType.TriangleStrip,0,2);
		}		
		
		public virtual void Dispose()
		{
			if(effect!=null)
			{
				effect.Dispose();
				effect=null;
			}
			
			if(vb!=null)
			{
				vb.Dispose();
				vb=null;
			}

			if(renderTexture!=null)
			{
				renderTexture.Dispose();
				renderTexture=null;
			}
		}
		#endregion						
	}
}
