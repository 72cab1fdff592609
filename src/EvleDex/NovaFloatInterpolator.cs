using System;
using System.IO;

namespace EvleDex
{
	/// <summary>
	/// Interpolateur de réels (float), jumeau de <see cref="NovaVector3Interpolator"/>.
	/// </summary>
	public class NovaFloatInterpolator : NovaInterpolator
	{
		/// <summary>
		/// Image-clé : une valeur de temps associée à une valeur.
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
			public float Value;
			/// <summary>
			/// Ce qui entre dans la clé.
			/// </summary>
			public float InVec;
			/// <summary>
			/// Ce qui sort de la clé.
			/// </summary>
			public float OutVec;

			public KeyFrame()
			{
			}

			public KeyFrame(int key,float value,float inVec,float outVec)
			{
				Key=key;
				Value=value;
				InVec=inVec;
				OutVec=outVec;
			}
		}

		#region Internal variables
		KeyFrame[]	datas=null;
		float	oldValue=0;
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
				kf.Value=reader.ReadSingle();
				if(Type!=InterpolatorTypes.Linear)
				{
					kf.InVec=reader.ReadSingle();
					kf.OutVec=reader.ReadSingle();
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
					writer.Write(kf.Value);
					if(Type!=InterpolatorTypes.Linear)
					{
						writer.Write(kf.InVec);
						writer.Write(kf.OutVec);
					}
				}
			}
		}
		#endregion

		#region Public methods
		/// <summary>
		/// Get back to original value, forgetting the offset built up by relative loops.
		/// </summary>
		public override void Reset()
		{
			base.Reset();
			oldValue=0;
		}

		/// <summary>
		/// Gets the actual interpolated value, as <see cref="NovaVector3Interpolator.GetValue"/> does.
		/// </summary>
		public float GetValue(int generalKey)
		{
			float res=0;
			float t;

			int next=NextPos(generalKey);

			if(next >= datas[ActualKey].Key)
				while(ActualKey < datas.Length-1)
				{
					if(next>=datas[ActualKey].Key && next < datas[ActualKey+1].Key)
						break;

					ActualKey++;
				}
			else
			{
				if(next<datas[0].Key)
					if(LoopBefore==InterpolationLoop.Cycle && datas[datas.Length-1].Key > datas[0].Key)
					{
						while(next < datas[0].Key)
						{
							Modulo-=(datas[datas.Length-1].Key-datas[0].Key);

							next=NextPos(generalKey);
						}
					}
					else
						return datas[0].Value+oldValue;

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
				KeyFrame k0=datas[ActualKey];
				KeyFrame k1=datas[ActualKey+1];
				t=(float)(next-k0.Key)/(float)(k1.Key-k0.Key);

				if(Type==InterpolatorTypes.Linear)
					res=k0.Value+(k1.Value-k0.Value)*t;
				else
				{
					// Hermite with the current key's OutVec and the next key's InVec, as the Vector3 twin.
					float t2=t*t;
					float t3=t2*t;
					res=(2*t3-3*t2+1)*k0.Value+(t3-2*t2+t)*k0.OutVec+(-2*t3+3*t2)*k1.Value+(t3-t2)*k1.InVec;
				}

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
							oldValue+=(datas[datas.Length-1].Value-datas[0].Value);
							break;
						case InterpolationLoop.Cycle:
							Modulo+=(datas[datas.Length-1].Key-datas[0].Key);
							break;
						case InterpolationLoop.Constant:
							// A KeyMax not past the first key (0 for keys set in code) cannot wrap.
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
		/// <summary>
		/// Copies the settings and, into another float interpolator, the keys.
		/// </summary>
		public override void CopyTo(NovaInterpolator itp)
		{
			base.CopyTo(itp);

			NovaFloatInterpolator dest=itp as NovaFloatInterpolator;
			if(dest==null)
				return;

			dest.oldValue=oldValue;
			dest.datas=null;
			if(datas!=null)
			{
				dest.datas=new KeyFrame[datas.Length];
				for(int i=0;i<datas.Length;i++)
					dest.datas[i]=new KeyFrame(datas[i].Key,datas[i].Value,datas[i].InVec,datas[i].OutVec);
			}
		}
		#endregion
	}
}
