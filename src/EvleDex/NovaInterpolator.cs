using System;
using System.IO;

namespace EvleDex
{
	/// <summary>
	/// Classe mère des interpolateurs de EvleDex.
	/// </summary>
	/// <remarks>
	/// Classe de base des interpolateurs. Tout interpolateur doit en dériver.
	/// </remarks>
	/// <seealso cref="NovaVector3Interpolator"/>
	public class NovaInterpolator
	{
		#region Enumerations
		/// <summary>
		/// Indique le type de boucles pour l'interpolateur.
		/// </summary>
		public enum InterpolationLoop
		{
			/// <summary>
			/// L'interpolateur recommence au début mais tout en conservant l'ancienne valeur, ce qui crée une infinité de translations.
			/// </summary>
			Relative=0,
			/// <summary>
			/// L'interpolateur recommence au début en oubliant sa valeur originelle. Pour les translations, l'objet se verra se téléporter sans cesse au même endroit pour le premier exemple.
			/// </summary>
			Cycle=1,
			/// <summary>
			/// Garde la dernière valeur utilisée. Cette constante est bien entendu inutile pour "Before".
			/// </summary>
			Constant=2,
		}

		/// <summary>
		/// Fait référence au type d'interpolateur.
		/// </summary>
		public enum InterpolatorTypes
		{
			/// <summary>
			/// Linéaire.
			/// </summary>
			Linear=0,
			/// <summary>
			/// Beziers.
			/// </summary>
			Beziers=1,
			/// <summary>
			/// TCB (Tension, Continuity, Bias).
			/// </summary>
			TCB=2,
		}
		#endregion

		#region Variables internes
		private InterpolatorTypes type=InterpolatorTypes.Linear;
		private InterpolationLoop loopBefore=InterpolationLoop.Relative;
		private InterpolationLoop loopAfter=InterpolationLoop.Relative;
		private int actualKey=0;
		private int modulo=0;
		private int keyMax=0;
		private bool ready=false;
		#endregion

		#region Propriétés
		internal int KeyMax
		{
			get
			{
				return keyMax;
			}
		}

		/// <summary>
		/// Le modulo permet de conserver les ordonnées d'un objet lorsqu'il boucle.
		/// </summary>
		public int Modulo
		{
			get
			{
				return modulo;
			}
			set
			{
				modulo=value;
			}
		}
		
		/// <summary>
		/// The demanded key value
		/// </summary>
		public int ActualKey
		{
			get
			{
				return actualKey;
			}
			set
			{
				actualKey=value;
			}
		}

		/// <summary>
		/// Comportement de l'interpolation avant l'intervalle d'animation. <see cref="InterpolationLoop">Loop before mode.</see>.
		/// </summary>
		public InterpolationLoop LoopBefore
		{
			get
			{
				return loopBefore;
			}
			set
			{
				loopBefore=value;
			}
		}

		/// <summary>
		/// Comportement de l'interpolateur après l'intervalle d'animation. <see cref="InterpolationLoop">Loop after mode.</see>.
		/// </summary>
		public InterpolationLoop LoopAfter
		{
			get
			{
				return loopAfter;
			}
			set
			{
				loopAfter=value;
			}
		}

		/// <summary>
		/// Type d'interpolateur : TCB, Linéaire ou Beziers.
		/// </summary>
		public InterpolatorTypes Type
		{
			get
			{
				return type;
			}
			set
			{
				type=value;
			}
		}

		/// <summary>
		/// Indique si l'interpolateur est pret a etre utilise (initialise).
		/// </summary>
		public bool Ready
		{
			get
			{
				return ready;
			}
			set
			{
				ready=value;
			}
		}
		#endregion

		#region Special methods
		/// <summary>
		/// Reads loop modes and type only when keys exist; with count zero nothing is consumed from
		/// the stream, which matches SaveMXB writing just the zero count. Field order here must
		/// mirror SaveMXB: two Int16 loop modes, then an Int32 type.
		/// </summary>
		internal virtual void Init(int count,int keyMax,BinaryReader reader)
		{
			if(count==0)
				return;

			ready=true;
			
			loopBefore=(InterpolationLoop)reader.ReadInt16();
			loopAfter=(InterpolationLoop)reader.ReadInt16();
			type=(InterpolatorTypes)reader.ReadInt32();
			
			this.keyMax=keyMax;			
		}

		internal virtual void SaveMXB(BinaryWriter writer)
		{
			writer.Write((short)loopBefore);
			writer.Write((short)loopAfter);
			writer.Write((int)type);
		}

		/// <summary>
		/// Interpolator's base method.
		/// </summary>
		/// 
		/// <returns>Next calculated datas pos</returns>
		internal int NextPos(int key)
		{
			
			// Maps the caller's global time into the keyframe range by removing the accumulated
			// loop offset. Example: keys span 0..100 and Modulo is 200, so key 250 maps to 50.
			return key-modulo;
		}
		
		/// <summary>
		/// Get back to original pos.
		/// </summary>
		public virtual void Reset()
		{
			modulo=0;
			actualKey=0;
		}
		#endregion

		#region Internal math routines
		const float epsilon=1e-9f;
		
		protected bool IsZero(double x)
		{
			return (x > -epsilon && x < epsilon);
		}		

		/// <summary>
		/// Real cube root that keeps the sign, because Math.Pow returns NaN for a negative base
		/// with a fractional exponent.
		/// </summary>
		protected double Cbrt(double x)
		{
			return (x > 0.0 ? Math.Pow(x, (1.0/3.0)) :
					x < 0.0 ? -Math.Pow(-x, (1.0/3.0)) : 0.0 );
		}
		
		/// <summary>
		/// Solves c[3]x^3 + c[2]x^2 + c[1]x + c[0] = 0 into s and returns the real root count, from
		/// 1 to 3. c[3] must not be zero, and s needs room for three values.
		/// </summary>
		protected int SolveCubic(double[] c,double[] s)
		{
			int		i, rootCount;
			double	sub, A, B, C, sq_A, p, q, cb_p, D;
						
			/* Normalize the equation:x ^ 3 + Ax ^ 2 + Bx  + C = 0 */
			A = c[2] / c[3];
			B = c[1] / c[3];
			C = c[0] / c[3];
		
			/*  Substitute x = y - A / 3 to eliminate the quadratic term: x^3 + px + q = 0 */
			sq_A = A * A;
			p = 1.0/3.0 * (-1.0/3.0 * sq_A + B);
			q = 0.5 * (2.0/27.0 * A * sq_A - 1.0/3.0 * A * B + C);		
		
			/* Use Cardano's formula */
			cb_p = p * p * p;
			D = q * q + cb_p;
		
			// A zero discriminant means repeated roots; a negative one means three distinct real
			// roots, found with the trigonometric form.
			if(IsZero(D)) {
				if(IsZero(q)) {
					s[0] = 0.0;
					rootCount = 1;
				} else {
					double u = Cbrt(-q);
					s[0] = 2.0 * u;
					s[1] = -u;
					rootCount = 2;
				}
			} else if(D < 0.0) {
				double phi = 1.0 / 3.0 * Math.Acos(-q / Math.Sqrt(-cb_p));
				double t = 2.0 * Math.Sqrt(-p);
				s[0] = t * Math.Cos(phi);
				s[1] = -t * Math.Cos(phi + Math.PI / 3.0);
				s[2] = -t * Math.Cos(phi - Math.PI / 3.0);
				rootCount = 3;
			} else {
				double sqrtD=Math.Sqrt(D);
				double u = Cbrt(sqrtD - q);
				double v = -Cbrt(sqrtD + q);		
				s[0] = u + v;
				rootCount = 1;
			}

			/* Resubstitute */
			sub = 1.0/3.0 * A;
			for(i=0; i < rootCount; ++i)
				s[i] -= sub;

			return rootCount;
		}
		#endregion

		#region Duplication
		public virtual void CopyTo(NovaInterpolator itp)
		{
			itp.type=type;
			itp.loopBefore=loopBefore;
			itp.loopAfter=loopAfter;
			itp.actualKey=actualKey;
			itp.modulo=modulo;
			itp.keyMax=keyMax;
			itp.ready=ready;
		}
		#endregion
	}
	
	/// <summary>
	/// Interpolateur vectoriel (utilise Microsoft.DirectX.Vector3).
	/// </summary>
	public class NovaVector3Interpolator : NovaInterpolator
	{
		/// <summary>
		/// Notion de KeyFrame (image-clé). Ne pas confondre avec la notion d'image en mémoire correspondant à la clé. Image-Clé signifie simplement une valeur de temps associée à une valeur.
		/// </summary>
		public class KeyFrame
		{
			/// <summary>
			/// La valeur de temps de l'image-clé.
			/// </summary>
			public int Key;
			/// <summary>
			/// Valeur.
			/// </summary>
			public Microsoft.DirectX.Vector3 Value;
			/// <summary>
			/// Valeur d'interpolation X : ce qui entre dans la clé.
			/// </summary>
			public Microsoft.DirectX.Vector3 InVec;
			/// <summary>
			/// Valeur d'interpolation X : ce qui sort de la clé.
			/// </summary>
			public Microsoft.DirectX.Vector3 OutVec;

			public KeyFrame()
			{
			}

			public KeyFrame(int key,Microsoft.DirectX.Vector3 value,Microsoft.DirectX.Vector3 inVec,Microsoft.DirectX.Vector3 outVec)
			{
				Key=key;
				Value=value;
				InVec=inVec;
				OutVec=outVec;
			}
		}

		#region Internal variables		
		KeyFrame[]	datas=null;
		Microsoft.DirectX.Vector3	oldValue=Microsoft.DirectX.Vector3.Empty;
		#endregion

		#region Properties
		/// <summary>
		/// Array of all <see cref="KeyFrame">image-clés</see> used for interpolation.
		/// </summary>
		public KeyFrame[] Datas
		{
			get
			{
				return datas;
			}
			set
			{
				datas=value;
			}
		}
		#endregion		

		#region Special methods
		internal override void Init(int count,int keyMax,BinaryReader reader)
		{	
			base.Init(count,keyMax,reader);
			
			if(count==0)
				return;

			datas=new KeyFrame[count];
			for(int i=0;i < count;i++)
			{
				KeyFrame kf=new KeyFrame();

				kf.Key=reader.ReadInt32();
				kf.Value=NovaResourceManager.ReadVector3(reader);
				if(Type!=InterpolatorTypes.Linear)
				{
					kf.InVec=NovaResourceManager.ReadVector3(reader);
					kf.OutVec=NovaResourceManager.ReadVector3(reader);
				}

				datas[i]=kf;
			}
		}

		/// <summary>
		/// Writes the key count first; when it is zero, nothing else follows, matching Init's early
		/// return.
		/// </summary>
		internal override void SaveMXB(BinaryWriter writer)
		{
			if(datas==null)
				writer.Write(0);
			else
			{
				writer.Write(datas.Length);
				if(datas.Length==0)
					return;
			
				base.SaveMXB(writer);
				
				foreach(KeyFrame kf in datas)
				{
					writer.Write(kf.Key);
					NovaResourceManager.Write(writer,kf.Value);
					// Tangents are stored only for curved types, so a reader must know Type before
					// reading each key.
					if(Type!=InterpolatorTypes.Linear)
					{
						NovaResourceManager.Write(writer,kf.InVec);
						NovaResourceManager.Write(writer,kf.OutVec);
					}
				}
			}			
		}
		#endregion

		#region Public methods		
		/// <summary>
		/// Get back to original position. Useful to reset interpolator modifications.
		/// It's not a truly reset (removing keyframes): for that, just set Datas to null.
		/// Because this method is used by interpolators, it also removes old interpolations from actual value.
		/// </summary>
		public override void Reset()
		{
			base.Reset();
			oldValue=Microsoft.DirectX.Vector3.Empty;
		}		
		
		/// <summary>
		/// Gets the actual interpolated vector.
		/// </summary>
		/// <param name="generalKey">Dois recevoir une valeur de temps. Cette procédure est a utiliser en "pull". Exemple : imaginons que notre image Frame1 nécessite une interpolation sur l'intervalle (0,100). Il faudra appeler cette procédure 100 fois, soit en incrementant de 1 4 fois, etc. L'interpolation linéaire nécessite 100 appels, pas plus pas moins.</param>
		public Microsoft.DirectX.Vector3 GetValue(int generalKey)
		{
			Microsoft.DirectX.Vector3 res=Microsoft.DirectX.Vector3.Empty;
			float t;
			
			int next=NextPos(generalKey);
			
			// Forward case: time at or after the current key advances ActualKey from where it was,
			// so steadily increasing time costs little per call.
			if(next >= datas[ActualKey].Key)
				while(ActualKey < datas.Length-1)
				{
					if(next>=datas[ActualKey].Key && next < datas[ActualKey+1].Key)
						break;

					ActualKey++;
				}
			else
			{
				// Before the first key: Cycle shifts Modulo back by whole spans until the time
				// falls in range; every other mode, and keys spanning no time, return the first
				// value plus the relative offset.
				if(next<datas[0].Key)
					if(LoopBefore==InterpolationLoop.Cycle && datas[datas.Length-1].Key > datas[0].Key)
					{
						while(next < datas[0].Key)
						{
							// Subtracting the span from Modulo raises the mapped time. Example:
							// span 0..100, key -30 leaves Modulo at -100 and next at 70.
							Modulo-=(datas[datas.Length-1].Key-datas[0].Key);
							
							next=NextPos(generalKey);
						}
					}
					else
						return datas[0].Value+oldValue;
				
				// Backward jump inside the range: rescans from the first key because the cached
				// ActualKey is past the target.
				ActualKey=0;
				while(ActualKey < datas.Length-1)
				{
					if(next>=datas[ActualKey].Key && next < datas[ActualKey+1].Key)
						break;
				
					ActualKey++;
				}
			}
			
			if(ActualKey < datas.Length-1)
			{
				// Normalized position between the two bracketing keys. Example: keys 10 and 30,
				// next 15 gives t = 0.25. Two keys sharing a time would divide by zero.
				t=(float)(next-datas[ActualKey].Key)/(float)(datas[ActualKey+1].Key-datas[ActualKey].Key);
								
				switch(Type)
				{
					case InterpolatorTypes.Linear:
						res=Microsoft.DirectX.Vector3.Lerp(datas[ActualKey].Value,datas[ActualKey+1].Value,t);
					break;

					case InterpolatorTypes.Beziers:
						// The Bezier and TCB types both use Hermite, with the current key's OutVec
						// and the next key's InVec as tangents.
						res=Microsoft.DirectX.Vector3.Hermite(datas[ActualKey].Value,datas[ActualKey].OutVec,datas[ActualKey+1].Value,datas[ActualKey+1].InVec,t);
						break;
					
					case InterpolatorTypes.TCB:
						res=Microsoft.DirectX.Vector3.Hermite(datas[ActualKey].Value,datas[ActualKey].OutVec,datas[ActualKey+1].Value,datas[ActualKey+1].InVec,t);
						break;
				}
				
				// Adds the offset built up by Relative looping, so each repeat continues from
				// where the last one ended.
				res+=oldValue;
			}
			else
				while(ActualKey >= datas.Length-1)
				{
					// Keys spanning no time (a single key) cannot loop, so the last value holds.
					if(datas[datas.Length-1].Key==datas[0].Key)
						return datas[datas.Length-1].Value+oldValue;
					switch(LoopAfter)
					{
						case InterpolationLoop.Relative:
							Modulo+=(datas[datas.Length-1].Key-datas[0].Key);
							// Relative also accumulates the value change over one span, making the
							// motion continue rather than jump back.
							oldValue+=(datas[datas.Length-1].Value-datas[0].Value);					
							break;
						case InterpolationLoop.Cycle:
							Modulo+=(datas[datas.Length-1].Key-datas[0].Key);
							break;
						case InterpolationLoop.Constant:
							// Constant holds the last value until KeyMax, then wraps using KeyMax
							// instead of the last key. A KeyMax not past the first key (0 for keys
							// set in code) cannot wrap, so the last value holds.
							if(next <= KeyMax || KeyMax <= datas[0].Key)
								return datas[datas.Length-1].Value;
							Modulo+=KeyMax-datas[0].Key;
							break;
					}

					ActualKey=0;
					res=GetValue(generalKey);
				}								
			
			return res;
		}		
		#endregion

		#region Duplication
		#endregion
	}
}
