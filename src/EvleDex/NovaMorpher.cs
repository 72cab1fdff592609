/*
 * Morphs its owner toward a target object by an amount that can be animated. The constructor
 * registers the morpher in the parent's Morphers list once. Loading stores only the target's ID;
 * the object itself is looked up on first access to Target. Animate overwrites Amount from the
 * interpolator only when it is ready.
 */
using System;
using System.Windows.Forms.Design;

namespace EvleDex
{
	public class NovaMorpher
	{
		private int targetID = 0;
		private NovaObject target = null;
		private NovaFloatInterpolator amountInterpolator = new NovaFloatInterpolator();
		private NovaObject parentObject = null;
		private float amount = 0.0f;

		public NovaMorpher(NovaObject parent)
		{
			parentObject = parent;
			if (!parentObject.Morphers.Contains(this))
				parentObject.Morphers.Add(this);
		}

		internal void Animate(int animationKey)
		{
			if (amountInterpolator.Ready)
				amount = amountInterpolator.GetValue(animationKey);
		}

		public NovaFloatInterpolator AmountInterpolator
		{
			get
			{
				return amountInterpolator;
			}
			set
			{
				amountInterpolator = value;
			}
		}

		public NovaObject Target
		{
			get
			{
				// The lookup happens on first read rather than during load; if it yields null, the
				// next read looks again.
				if (target == null)
					target = parentObject.ParentScene.GetObject(targetID);

				return target;
			}
			set
			{
				target = value;
			}
		}

		public float Amount
		{
			get
			{
				return amount;
			}
			set
			{
				amount = value;
			}
		}

		public void ResetInterpolators()
		{
			amountInterpolator.Reset();
		}

		internal void LoadMXB(System.IO.BinaryReader reader)
		{
			// The saved ID is offset by the scene's InternalIDDecal before being kept.
			targetID = reader.ReadInt32() + parentObject.ParentScene.InternalIDDecal;
			amount = reader.ReadSingle();

			// C# evaluates arguments left to right, so the interpolator's integer is read before
			// the reader is handed to Init to read the rest.
			amountInterpolator.Init(reader.ReadInt32(), parentObject.ParentScene.AnimationKeyMax, reader);
		}

		internal void SaveMXB(System.IO.BinaryWriter writer)
		{
			// Going through Target resolves a still-pending ID before its ID is written.
			writer.Write(Target.ID);
			writer.Write(amount);

			amountInterpolator.SaveMXB(writer);
		}
	}
}
