using System;
using System.Collections;
using System.ComponentModel;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace EvleDex
{
	/// <summary>
	/// Contient des données de base sur le rendu des faces visibles.
	/// </summary>
	public abstract class NovaMaterial : IDisposable
	{
		#region Variables

		// Culling
		private Cull cullMode = Cull.CounterClockwise;

		// Shader de rendu
		private ShadeMode shadeMode = ShadeMode.Gouraud;

		// Remplissage de rendu
		private FillMode fillMode = FillMode.Solid;

		// Index du vortex associé.
		// Un vortex est un objet qui attire les autres objets autours. Il
		// est utilisé dans le moteur physique
		private int vortexIndex;

		// La scene parent
		private NovaScene parentScene = null;

		// Le nom du matériau, utilisé pour le sauver/charger
		protected string name = "";

		// Identification au sein de la scene
		protected int id = 0;
        
		// Voir GetNextID
		protected int associatedId = 0;

		// Isoler le matériau
		private bool enabled = true;

		// Dictionnaire de clef/valeurs utilisateur
		private Hashtable userDatas = new Hashtable();

		// N'importe quel type de variable (redéfini la fonction ToString
		// pour le visualiser dans un contrôle graphique
		private object tag = null;

		// Désactivation des propriétés de sauvegarde
		private bool serializable = true;
        
		// Animation du matériau
		private bool loopAnimation = true;
		private int animationStart = 0;
		/// <summary>
		/// -1 means no end key. Animate then uses the scene's AnimationKeyMax instead.
		/// </summary>
		private int animationEnd = -1;

		// Potentiel vitesse de collision de l'objet
		protected float friction = 0.7f;
		protected float restitution = 0.5f;
		protected float slidingFriction = 0f;

		// Animation de matériau
		private int animationLevel = -1;
		private bool animated = true;
		protected int animationActualKey = 0;

		/// <summary>
		/// Static, so it is shared by every material and holds the last subobject drawn by any of
		/// them.
		/// </summary>
		static NovaSubObject cachedSubobject = null;

		#endregion

		#region Propriétés complémentaires

		/// <summary>
		/// Association au vortex
		/// </summary>
		[Category("Physics")]
		public int VortexIndex
		{
			get
			{
				return vortexIndex;
			}
			protected internal set
			{
				vortexIndex = value;
			}
		}

		/// <summary>
		/// Friction de l'objet utilisé dans le moteur physique.
		/// </summary>
		[Category("Physics")]
		public float Friction
		{
			get
			{
				return friction;
			}
			set
			{
				friction = value;
			}
		}

		/// <summary>
		/// Restitution de l'objet utilisé dans le moteur physique.
		/// </summary>
		[Category("Physics")]
		public float Restitution
		{
			get
			{
				return restitution;
			}
			set
			{
				restitution = value;
			}
		}

		/// <summary>
		/// Animation du matériau
		/// </summary>
		[Category("Animations")]
		public int AnimationActualKey
		{
			get
			{
				return animationActualKey;
			}
			set
			{
				animationActualKey = value;
			}
		}

		/// <summary>
		/// Animation du matériau
		/// </summary>
		[Category("Animations")]
		public int AnimationEnd
		{
			get
			{
				return animationEnd;
			}
			set
			{
				animationEnd = value;
			}
		}

		/// <summary>
		/// Animation du matériau
		/// </summary>
		[Category("Animations")]
		public int AnimationStart
		{
			get
			{
				return animationStart;
			}
			set
			{
				animationStart = value;
			}
		}

		/// <summary>
		/// Animation du matériau
		/// </summary>
		[Category("Animations")]
		public bool LoopAnimation
		{
			get
			{
				return loopAnimation;
			}
			set
			{
				loopAnimation = value;
			}
		}

		/// <summary>
		/// Support de la sauvegarde XML/BIN
		/// </summary>
		[Browsable(false)]
		public bool Serializable
		{
			get
			{
				return serializable;
			}
			set
			{
				serializable = value;
			}
		}

		/// <summary>
		/// Champ utilisé pour stocker une variable utilisateur liée au matériau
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
				tag = value;
			}
		}

		/// <summary>
		/// Valeurs complémentaires associées au matériau
		/// </summary>
		[Browsable(false)]
		public Hashtable UserDatas
		{
			get
			{
				return userDatas;
			}
			set
			{
				userDatas = value;
			}
		}

		/// <summary>
		/// Scene parent
		/// </summary>
		[Browsable(false)]
		public NovaScene ParentScene
		{
			get
			{
				return parentScene;
			}
			internal set
			{
				parentScene = value;
			}
		}

		/// <summary>
		/// Texture de réflection
		/// </summary>
		[Browsable(false)]
		public virtual NovaTexture ReflectionTexture
		{
			get
			{
				return null;
			}
			set
			{
				// None
			}
		}

		/// <summary>
		/// Retourne ou défini le dernier sous-objet rendu
		/// </summary>
		public static NovaSubObject CachedSubobject
		{
			get
			{
				return cachedSubobject;
			}
			set
			{
				cachedSubobject = value;
			}
		}

		/// <summary>
		/// niveau de l'animation. Pas d'anim pouvant être effectuée si un autre
		/// anime a déjà fait le job
		/// </summary>
		[Category("Animations")]
		public int AnimationLevel
		{
			get
			{
				return animationLevel;
			}
			set
			{
				animationLevel = value;
			}
		}

		/// <summary>
		/// Désactivé le matériau pour la fabrication du rendu final
		/// </summary>
		[Category("Options")]
		public bool Enabled
		{
			get
			{
				return enabled;
			}
			set
			{
				enabled = value;
			}
		}

		/// <summary>
		/// Sliding Friction de l'objet utilisé dans le moteur physique.
		/// </summary>
		[Category("Physics")]
		public float SlidingFriction
		{
			get
			{
				return slidingFriction;
			}
			set
			{
				slidingFriction = value;
			}
		}

		/// <summary>
		/// Retourne ou défini le mode de lecture des triangles.
		/// </summary>
		[Category("Options")]
		public Cull CullMode
		{
			get
			{
				return this.cullMode;
			}
			set
			{
				this.cullMode = value;
			}
		}

		/// <summary>
		/// Retourne ou défini le mode de rendu automatique des formes...
		/// </summary>
		[Category("Options")]
		public ShadeMode ShadeMode
		{
			get
			{
				return this.shadeMode;
			}
			set
			{
				this.shadeMode = value;
			}
		}

		/// <summary>
		/// Retourne ou défini le mode de rendu...
		/// </summary>
		[Category("Options")]
		public FillMode FillMode
		{
			get
			{
				return this.fillMode;
			}
			set
			{
				this.fillMode = value;
			}
		}

		/// <summary>
		/// Nom du matériau
		/// </summary>
		[Category("Infos")]
		public string Name
		{
			get
			{
				return this.name;
			}
			set
			{
				this.name = value;
			}
		}

		/// <summary>
		/// ID du matériau dans la scene ou il se trouve
		/// </summary>
		[Category("Infos")]
		public int ID
		{
			get
			{
				return this.id;
			}
			internal set
			{
				this.id = value;
			}
		}

		/// <summary>
		/// ID attribué lors du chargement du matériau
		/// </summary>
		internal int AssociatedID
		{
			get
			{
				return this.associatedId;
			}
		}

		/// <summary>
		/// Retourne true si l'instance du matériau est un shader
		/// </summary>
		[Category("Infos")]
		public virtual bool IsShader
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// Retourne true si le matériau est utilisable
		/// </summary>
		[Category("Infos")]
		public virtual bool IsSupported
		{
			get
			{
				return true;
			}
		}

		/// <summary>
		/// Retourne true si le matériau utilise la réfraction
		/// </summary>
		[Category("Infos")]
		public virtual bool UseRefraction
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// Retourne true si les deux faces des triangles sont dessinées
		/// </summary>
		[Category("Options")]
		public bool IsDoubleFace
		{
			get
			{
				// Derived from CullMode, so setting Cull.None is the only way to draw both faces.
				return (cullMode == Cull.None);
			}
		}

		/// <summary>
		/// Retourne true si le matériau à des propriétés de transparence
		/// </summary>
		[Category("Options")]
		public virtual bool IsTransparent
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// Désigne si le matériau possèdes des propriétés d'opacité
		/// </summary>
		[Category("Options")]
		public virtual bool IsOpacity
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// Retourne si le matériau possèdes des propriétés de potentiel
		/// </summary>
		[Category("Options")]
		public virtual bool NeedConstruct
		{
			get
			{
				return false;
			}
		}

		#endregion

		#region Constructeur

		protected internal NovaMaterial(string name, NovaScene parent)
		{
			this.name = name;
			parentScene = parent;

			// LoadMXB later reads parentScene.InternalIDDecal, so loading needs a material built
			// with a scene.
			if(parent != null)
			{
				// The post-increment advances the scene counter, so each material created in a
				// scene gets a distinct id. Without a scene the id is -1.
				id = parent.InternalID++;
			}
			else
				id = -1;
		}

		#endregion

		#region Fonctions virtuelles

		/// <summary>
		/// Texture alpha du matériau
		/// </summary>
		[Category("Infos")]
		public virtual NovaTexture AlphaTexture
		{
			get
			{
				return null;
			}
		}
		#endregion

		#region Fonctions d'aide à la construction du rendu final

		/// <summary>
		/// Permet de prendre en compte le facteur "reverse culling d'un objet"
		/// </summary>
		internal Cull GetCorrectCullMode(NovaObject obj)
		{
			// The mirror matrix and the object's ReverseCulling each flip the triangle winding.
			// When both apply they cancel, and the material's cull mode is used as is.
			bool mirror = DranoLiaCore.MirrorMatrixActivated;
			Cull mode = cullMode;
            
			if(obj.ReverseCulling)
				mirror = !mirror;

			// Cull.None is left unchanged, since it has no winding to invert.
			if(mirror)
			{
				if(mode == Cull.Clockwise)
					mode = Cull.CounterClockwise;
				else if(mode == Cull.CounterClockwise)
					mode = Cull.Clockwise;
			}

			return mode;
		}

		protected virtual void PreparePipeline(NovaSubObject subobject)
		{
			NovaObject ob = subobject.Parent;
         
			// Rendu avec mode culling différent
			DranoLiaCore.CullMode = GetCorrectCullMode(subobject.Parent);

			// Type de rendu
			DranoLiaCore.ShadeMode = shadeMode;

			// A scene fill mode other than Solid overrides every material's own fill mode.
			if(ob.ParentScene.FillMode == FillMode.Solid)
				DranoLiaCore.FillMode = fillMode;
			else
				DranoLiaCore.FillMode = ob.ParentScene.FillMode;
            
			// Pas de brouillard
			if(ob.DisableFog)
				DranoLiaCore.Fog = false;

			// La valeur de la désactivation d'alpha testing
			DranoLiaCore.AlphaTestValue = ob.AlphaTestValue;

			// Peut être que l'index buffer est cumulé avec d'autres
			if(subobject.IBCumulate != null)
				DranoLiaCore.IndexBuffer = subobject.IBCumulate;
			else
				DranoLiaCore.IndexBuffer = subobject.IndexBuffer;

			// Important il faut envoyer le vertex buffer complet et non pas les parties
			DranoLiaCore.SetVertexBuffer(ob.VertexBuffer, ob.StrideSize);

			// Dans les cas de pipeline standard (impossible d'afficher une
			// composante alpha) on désactive l'écriture dans le Z-Buffer
			if(ob.DisableDepthWrite)
				DranoLiaCore.DepthWrite = false;
            
			// Matte Object
			if(ob.Mate)
				DranoLiaCore.ColorWrite = false;

			// Désactivation du Z-Buffer
			if(ob.DisableDepthTest)
				DranoLiaCore.DepthBufferFunction = Compare.Always;
		}

		/// <summary>
		/// Only the states that PreparePipeline changes conditionally are undone here. Cull, shade,
		/// fill, alpha test and buffers are overwritten by the next PreparePipeline.
		/// </summary>
		protected virtual void RestorePipeline(NovaSubObject subobject)
		{
			NovaObject ob = subobject.Parent;

			if(ob.Mirror && DranoLiaCore.Mirrors)
				CachedSubobject = null;

			// Fin des modifications de brouillard
			if(ob.DisableFog)
				DranoLiaCore.Fog = subobject.Parent.ParentScene.Fog;

			// Fin des modifications sur l'écriture du Z-Buffer
			if(ob.DisableDepthWrite)
				DranoLiaCore.DepthWrite = true;

			// Fin des modifications sur le test du Z-Buffer
			if(ob.DisableDepthTest)
				DranoLiaCore.DepthBufferFunction = Compare.LessEqual;

			// Matter/Opaque Object
			if(ob.Mate)
				DranoLiaCore.ColorWrite = true;

			// NeedChange receives this through Render, so the next draw can skip a full setup when
			// nothing differs. An active mirror keeps the cache cleared above.
			if(!(ob.Mirror && DranoLiaCore.Mirrors))
				CachedSubobject = subobject;
		}

		#endregion

		#region Fonctions de rendu

		/// <summary>
		/// Désigne si le matériau à vraiment besoin de changer pour dessiner un
		/// sous-objet
		/// </summary>
		public virtual bool NeedChange(NovaSubObject subobject, NovaSubObject previousSubobject)
		{
			// Without a previous subobject, nothing is known to be set, so a full setup is needed.
			if(previousSubobject == null)
				return true;

			// Les materiaux sont différents
			if(previousSubobject.Material != subobject.Material)
				return true;

			// La visibilité est différente
			if(previousSubobject.Visibility != subobject.Visibility)
				return true;

			// Les options du Z-Buffer diffèrent
			if(previousSubobject.Parent.DisableDepthTest != subobject.Parent.DisableDepthTest)
				return true;

			if(previousSubobject.Parent.DisableDepthWrite != subobject.Parent.DisableDepthWrite)
				return true;

			return false;
		}

		public void Render(NovaSubObject subobject, bool lights)
		{
			// The scene is signalled before and after every draw, even when the object is not
			// renderable, so the two calls always pair.
			subobject.Parent.ParentScene.SignalPipelineSubObject(subobject, true);
            
			// The overload is taken from subobject.Material rather than this instance. The static
			// cache supplies the previous subobject.
			if(subobject.Parent.Renderable)
				subobject.Material.Render(subobject, lights, cachedSubobject);
            
			subobject.Parent.ParentScene.SignalPipelineSubObject(subobject, false);
		}

		public virtual void Render(NovaSubObject subobject, bool enableLights, NovaSubObject previousSubobject)
		{
			// Marque
		}

		#endregion

		#region Import/Export File

		/// <summary>
		/// Nova resource management di fichier MXB
		/// </summary>
		protected internal virtual void LoadMXB(System.IO.BinaryReader reader)
		{
			// The reading order, name then id, must match SaveMXB.
			this.name = NovaResourceManager.ReadString(reader);
            
			// Flexibilité : la scene peut avoir déjà des sous-objets
			this.id = reader.ReadInt32() + parentScene.InternalIDDecal;
		}

		/// <summary>
		/// Nova resource management di fichier MXB
		/// </summary>
		protected internal virtual void SaveMXB(System.IO.BinaryWriter writer, NovaScene.SaveOptions options)
		{
			// LoadMXB reads back the name first and then the id, and adds the scene offset when
			// loading.
			NovaResourceManager.Write(writer, name);
			writer.Write(id);
		}

		#endregion

		#region Mesh Construct

		/// <summary>
		/// Recrée un mesh si besoin...
		/// </summary>
		public virtual void ConstructMesh(Mesh mesh, Hashtable objetUserDatas)
		{
			// Marque
		}
		#endregion

		#region Fonctions d'animation

		/// <summary>
		/// Défini si un effet clignote, change de position, etc(en gros...)
		/// </summary>
		[Category("Animations")]
		public bool Animated
		{
			get
			{
				return animated;
			}
			set
			{
				animated = value;
			}
		}

		/// <summary>
		/// Animer le matériau...
		/// </summary>
		public virtual bool Animate(int level, int step)
		{
			if(!animated)
				return false;

			// Fais déjà quelque chose
			if(this.animationLevel >= level)
				return false;
    
			// Once recorded, any later call with a level at or below this one returns false until
			// AnimationLevel is set lower again.
			this.animationLevel = level;

			// Pour l'instant
			animationActualKey += step;

			// A key below the start, from a negative step or the initial 0, is moved up to the
			// start.
			if(animationActualKey < animationStart)
				animationActualKey = animationStart;

			if(animationEnd > -1)
			{
				if(animationActualKey >= animationEnd)
				{
					if(loopAnimation)
					{
						if(animationEnd == animationStart)
						{
							animationActualKey = animationStart;
						}
						else
						{
							while(animationActualKey >= animationEnd)
							{
								// Wraps the overshoot back past the start, repeating when a large
								// step overshoots by more than one span. With start 10 and end 20,
								// key 45 becomes 35, then 25, then 15.
								animationActualKey = animationStart + (animationActualKey - animationEnd);
							}
						}

						ResetInterpolators();
					}
					else
					{
						// A non-looping animation stays on its last key, end - 1, and later calls
						// return false at the first check.
						animationActualKey = animationEnd-1;
						animated = false;
					}
				}
			}
			else
			{
				// With no end set, the scene's AnimationKeyMax is the bound, and only a
				// non-looping material stops there.
				if(animationActualKey > parentScene.AnimationKeyMax && !loopAnimation)
				{
					animated = false;
					return false;
				}
			}
    
			return true;
		}

		/// <summary>
		/// Supprime l'historique des animations
		/// </summary>
		public virtual void ResetInterpolators()
		{
			// Mark
		}
		#endregion

		#region Invalidation et IDisposable

		/// <summary>
		/// Permet de libérer toutes les ressources attachées à l'objet.
		/// Pour les Effects. On appel Effect.OnLostDevice pour avoir le droit
		/// d'appeller les fonctions Render...
		/// </summary>
		protected internal virtual void Invalidate()
		{
		}

		/// <summary>
		/// Permet de restaurer toutes les ressources attachées à l'objet.
		/// </summary>
		protected internal virtual void Validate()
		{
		}

		/// <summary>
		/// Retourne le meilleur FVF pour le matériau actuel
		/// </summary>
		public virtual VertexFormats GetFVF(ref int strideSize)
		{
			// The stride must match the flags returned: position, normal and one texture
			// coordinate set make 8 floats, or 32 bytes.
			strideSize = CustomVertex.PositionNormalTextured.StrideSize;
			return VertexFormats.Position | VertexFormats.Normal | VertexFormats.Texture1;
		}

		#endregion

		#region Fonctions de dessin

		/// <summary>
		/// Dessin comme un objet MATE
		/// </summary>
		public void RenderDepthOnly(NovaSubObject subobject)
		{
			// Sets up the pipeline and sends the draw order without calling the material's Render,
			// then restores the states that setup changed.
			PreparePipeline(subobject);
			DranoLiaCore.SendDrawOrder(subobject);
			RestorePipeline(subobject);
		}

		internal void RenderBoundingBoxForQuery(NovaSubObject sub)
		{
			// Only depth write and lighting are saved and put back. Color write is forced back to
			// true, and cull, fill, shade, FVF and buffers stay as set here.
			bool cachedDepthWrite = DranoLiaCore.DepthWrite;
			bool cachedLighting = DranoLiaCore.Lighting;
			DranoLiaCore.ColorWrite = false;
			DranoLiaCore.DepthWrite = false;
			DranoLiaCore.Lighting = false;
			// Faces are drawn from both sides, including when the camera is inside the box.
			DranoLiaCore.CullMode = Cull.None;
			DranoLiaCore.FillMode = fillMode;
			DranoLiaCore.ShadeMode = shadeMode;
			DranoLiaCore.SetWorldMatrix(sub.Parent);
			DranoLiaCore.FVF = VertexFormats.Position;
			// A stride of 12 bytes is three floats, matching the position-only FVF above.
			DranoLiaCore.SetVertexBuffer(sub.BoundingBoxVB, CustomVertex.PositionOnly.StrideSize);
			DranoLiaCore.IndexBuffer = sub.BoundingBoxIB;
			// 8 corner vertices and 12 triangles, two for each of the box's 6 faces.
			DranoLiaCore.D3DDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, 8, 0, 12);
			DranoLiaCore.ColorWrite = true;
			DranoLiaCore.Lighting = cachedLighting;
			DranoLiaCore.DepthWrite = cachedDepthWrite;
		}

		#endregion

		#region IDisposable Members

		public virtual void Dispose()
		{
		}

		#endregion

	}
}
