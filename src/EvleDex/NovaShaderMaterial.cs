/*
 * Base for effect-driven materials. The constructor compiles an embedded FX resource; subclasses
 * then pick a valid technique, set vertexElements and call ComputeVertexDeclaration, which fixes
 * the stride that GetFVF reports. PreparePipeline and RestorePipeline switch the engine between
 * shader mode with a vertex declaration and fixed-function mode, and Render issues one draw per
 * effect pass. Validate and Invalidate forward device reset and device loss to the effect.
 */
using Microsoft.DirectX.Direct3D;
using System.Drawing.Design;
using System.Reflection;
using System.IO;
using System.ComponentModel;
using Microsoft.DirectX;

namespace EvleDex
{
    /// <summary>
    /// This class implements the detection of installed techniques for shaders.
    /// </summary>
	public abstract class NovaShaderMaterial : NovaMaterial
	{
		#region Constructor
		// Constructors
		protected internal NovaShaderMaterial(string name, string resource, NovaScene parent) : this (name, resource, null, parent, false)
		{
		}

		/// <summary>
		/// An empty resource name leaves effect null, for materials that build no FX. Otherwise the
		/// stream is searched in the given assembly, then in this assembly, then in the entry
		/// assembly, and compile messages land in compilationErrors.
		/// </summary>
		protected internal NovaShaderMaterial(string name, string resource, Assembly locatedAssembly, NovaScene parent,  bool usePartialPrecision) : base(name, parent)
		{
			Stream file = null;
			
			// Shader is not based on file : INTERNAL shader
			if (resource == "") return;

			if (locatedAssembly != null) file = locatedAssembly.GetManifestResourceStream(resource);

			if (file == null) file = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource);
			if (file == null) file = Assembly.GetEntryAssembly().GetManifestResourceStream(resource);

			using (file)
				effect = Effect.FromStream(	DranoLiaCore.D3DDevice, file, null, null, 
										ShaderFlags.NotCloneable | (usePartialPrecision? ShaderFlags.PartialPrecision : ShaderFlags.None), 
										null, out compilationErrors);
		}

		~NovaShaderMaterial()
		{
			this.Dispose ();
		}
		#endregion

		#region Public properties
		internal VertexDeclaration VertexDeclaration
		{
			get { return vertexDeclaration; }
		}
		internal VertexElement[] VertexElements
		{
			get { return vertexElements; }
		}
		[Category("Infos")]
		public override bool IsShader
		{
			get { return true; }
		}
		#endregion

		#region Declaration
		protected void ComputeVertexDeclaration()
		{
            vertexDeclaration = new VertexDeclaration(DranoLiaCore.D3DDevice, vertexElements);
            // The stride is the byte size of stream 0 in the declaration; two Float3 elements, for
            // example, give 24.
            legalStrideSize = VertexInformation.GetDeclarationVertexSize(vertexElements, 0);
        }
        #endregion

        #region Pipeline
        protected override void PreparePipeline(NovaSubObject subobject)
		{
			base.PreparePipeline (subobject);

			DranoLiaCore.ShadersActivated = true;
			// Subclasses without a declaration fall back to the subobject's fixed-function vertex
			// format.
			if (this.VertexDeclaration != null) DranoLiaCore.VertexDeclaration = this.VertexDeclaration;
			else DranoLiaCore.FVF = subobject.Parent.FVF;
		}
		protected override void RestorePipeline(NovaSubObject subobject)
		{
			base.RestorePipeline (subobject);
			
			DranoLiaCore.ShadersActivated = false;
			// Archi FVF : devrais retourner 0 en FVF 
			DranoLiaCore.FVF = 0;
		}
		#endregion

        #region Convenient functions
        /// <summary>
        /// Sends the vector to the effect as a three-float array.
        /// </summary>
        protected void AffectVector3(EffectHandle parameter, Vector3 vector)
		{
			float[] vectorValue = {vector.X, vector.Y, vector.Z};
			effect.SetValue(parameter, vectorValue);
		}
		/// <summary>
		/// Leaves activeTechnique null when no technique validates on the device, which subclasses
		/// such as the glass shader treat as unsupported.
		/// </summary>
		protected void SelectActiveTechnique()
		{
			// Find the active technique
            activeTechnique = effect.FindNextValidTechnique(null);
            if (activeTechnique != null) effect.Technique = activeTechnique;
        }
		/// <summary>
		/// Validate and Invalidate must be called in pairs around device reset and device loss, so
		/// the effect can rebuild its device-dependent resources.
		/// </summary>
		protected internal override void Validate ()
		{
			if (effect != null) effect.OnResetDevice();
		}
		protected internal override void Invalidate ()
		{
			if (effect != null) effect.OnLostDevice();
		}
		public override VertexFormats GetFVF(ref int strideSize)
		{
            // Until ComputeVertexDeclaration runs, legalStrideSize is the PositionNormalTextured
            // stride of 32 bytes; vertexElements must be set before this call.
            strideSize = legalStrideSize;
			fvf = VertexInformation.FormatFromDeclarator(vertexElements);
			return fvf;
		}
		protected Matrix ComputeWorldMatrix (NovaObject obj)
		{
			// The mirror is applied after the object transform, so the reflection happens in world
			// space.
			if (DranoLiaCore.MirrorMatrixActivated) return obj.WorldMatrix * DranoLiaCore.MirrorMatrix;
			return obj.WorldMatrix;
		}	
		/// <summary>
		/// Each pass issues one draw order for the subobject between BeginPass and EndPass.
		/// </summary>
		protected virtual void Render(int passes, NovaSubObject subobject)
		{
			for(int i=0;i<passes;i++)
			{
				effect.BeginPass(i);
				DranoLiaCore.SendDrawOrder (subobject);
				effect.EndPass();
			}
		}
        #endregion

        #region Dispose management
        /// <summary>
        /// The null checks and resets let the finalizer's call follow an explicit Dispose without
        /// releasing anything twice.
        /// </summary>
        public override void Dispose()
		{
			if (effect != null) 
			{
				effect.Dispose();
				effect = null;
			}
			if (vertexDeclaration != null)
			{
				vertexDeclaration.Dispose();
				vertexDeclaration = null;
			}
		}
        #endregion

        #region Members
        private VertexDeclaration vertexDeclaration = null;

		protected Effect effect = null;
		protected EffectHandle activeTechnique = null;
		/// <summary>
		/// Stride used until a subclass builds its own declaration.
		/// </summary>
		protected int legalStrideSize = CustomVertex.PositionNormalTextured.StrideSize;

		protected string compilationErrors = "";
		protected VertexElement[] vertexElements = null;

		protected VertexFormats fvf = VertexFormats.Position;
        #endregion
	}
}
