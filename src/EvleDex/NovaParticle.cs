/*
 * Holds one particle's lifetime, age, size, packed color, color rate, position, direction and
 * spin. Update advances it by a time step: it moves, recolors and spins the particle, or marks it
 * dead once its age reaches its lifetime.
 */
using System;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace EvleDex
{
	[Serializable]
	public class NovaParticle
	{
		float lifeTime = 1.0f;
		float age = 0.0f;
		float size = 0.0f;
		int color;
		int colorStep;

		public Vector3 Position;
		public Vector3 Direction;

		/// <summary>
		/// Rotation angle, advanced by angularSpeed times the time step in each Update.
		/// </summary>
		internal float angle = 0.0f;
		float angularSpeed = 0.0f;

		/// <summary>
		/// Starts true, so a new particle counts as inactive until a caller clears the flag.
		/// </summary>
		bool dead = true;

		public float LifeTime
		{
			get { return lifeTime; }
			set { lifeTime = value; }
		}

		public float Age
		{
			get { return age; }
			set { age = value; }
		}

		public float Size
		{
			get { return size; }
			set { size = value; }
		}

		public int Color
		{
			get { return color; }
			set { color = value; }
		}

		public int ColorStep
		{
			get { return colorStep; }
			set { colorStep = value; }
		}

		public float AngularSpeed
		{
			get { return angularSpeed; }
			set { angularSpeed = value; }
		}

		public bool Dead
		{
			get { return dead; }
			set { dead = value; }
		}

		internal void Update(float timeDelta)
		{
			age += timeDelta;
			// With lifeTime 1.0, age 0.9 and timeDelta 0.2, age becomes 1.1, the particle is
			// marked dead, and it returns before moving, recoloring or spinning.
			if (age >= lifeTime)
			{
				dead = true; 
				return;
			}

			// Update the color by adding color step multiplied by time 
			color = ColorOperator.Add(color, ColorOperator.Scale(colorStep, timeDelta));

			// Add position
			Position += Direction * timeDelta;

			// Change the angle of the particle for directional textures
			angle += angularSpeed * timeDelta;
		}
	}
}
