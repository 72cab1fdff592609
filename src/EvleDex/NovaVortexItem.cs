
/*
 * Holds one item's data as plain properties over private fields: a NovaObject reference, an
 * animation flag, three floats and an integer rigid-body handle, with no checks or other logic on
 * get or set.
 */
namespace EvleDex
{
	internal class NovaVortexItem
	{
		private NovaObject obj = null;
		/// <summary>
		/// Starts false, so an item counts as not animated until IsAnimated is set.
		/// </summary>
		private bool isAnimated = false;
		/// <summary>
		/// All three floats start at zero and are stored exactly as given, with no range check.
		/// </summary>
		private float ix = 0;
		private float iy = 0;
		private float iz = 0;
		/// <summary>
		/// Handle value is stored as given; zero is the default before one is assigned.
		/// </summary>
		private int rigidBody = 0;

		public NovaVortexItem()
		{
		}

		public float Iz
		{
			get
			{
				return this.iz;
			}

			set
			{
				this.iz = value;
			}
		}

		public float Iy
		{
			get
			{
				return this.iy;
			}

			set
			{
				this.iy = value;
			}
		}

		public float Ix
		{
			get
			{
				return this.ix;
			}

			set
			{
				this.ix = value;
			}
		}

		public int RigidBody
		{
			get
			{
				return this.rigidBody;
			}

			set
			{
				this.rigidBody = value;
			}
		}

		public NovaObject Obj
		{
			get
			{
				return this.obj;
			}

			set
			{
				this.obj = value;
			}
		}

		public bool IsAnimated
		{
			get
			{
				return this.isAnimated;
			}

			set
			{
				this.isAnimated = value;
			}
		}
	}
}
