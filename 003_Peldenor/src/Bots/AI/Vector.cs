using System;
using System.Xml.Serialization;
using Microsoft.DirectX;

namespace Peldenor.Bots.AI
{
	/// <summary>
	/// A point or direction in the world. The coordinates live in the Vector3 field, so code that
	/// holds a Vector in a variable can transform that field in place.
	/// </summary>
	[Serializable]
	public struct Vector
	{
		/// <summary>
		/// Marks "no position"; it differs from Origin and from any real position.
		/// </summary>
		public static readonly Vector Empty = new Vector(float.MinValue, float.MinValue, float.MinValue);

		public static readonly Vector Origin = new Vector(0, 0, 0);

		[XmlIgnore]
		public Vector3 Vector3;

		public Vector(float x, float y, float z)
		{
			Vector3 = new Vector3(x, y, z);
		}

		public Vector(Vector3 vector3)
		{
			Vector3 = vector3;
		}

		public float X
		{
			get { return Vector3.X; }
			set { Vector3.X = value; }
		}

		public float Y
		{
			get { return Vector3.Y; }
			set { Vector3.Y = value; }
		}

		public float Z
		{
			get { return Vector3.Z; }
			set { Vector3.Z = value; }
		}

		/// <summary>
		/// The position on the ground (X and Z), as shown in the view's heads-up display.
		/// </summary>
		[XmlIgnore]
		public string GroundDisplayValue
		{
			get { return String.Format("Position: {0:##0.00}, {1:##0.00}", X, Z); }
		}

		/// <summary>
		/// Keeps on each axis the smaller of this and the other value.
		/// </summary>
		public void Minimize(Vector other)
		{
			X = Math.Min(X, other.X);
			Y = Math.Min(Y, other.Y);
			Z = Math.Min(Z, other.Z);
		}

		/// <summary>
		/// Keeps on each axis the larger of this and the other value.
		/// </summary>
		public void Maximize(Vector other)
		{
			X = Math.Max(X, other.X);
			Y = Math.Max(Y, other.Y);
			Z = Math.Max(Z, other.Z);
		}

		public static Vector operator +(Vector left, Vector right)
		{
			return new Vector(left.X + right.X, left.Y + right.Y, left.Z + right.Z);
		}

		public static Vector operator -(Vector left, Vector right)
		{
			return new Vector(left.X - right.X, left.Y - right.Y, left.Z - right.Z);
		}

		public static bool operator ==(Vector left, Vector right)
		{
			return left.X == right.X && left.Y == right.Y && left.Z == right.Z;
		}

		public static bool operator !=(Vector left, Vector right)
		{
			return !(left == right);
		}

		public override bool Equals(object obj)
		{
			return obj is Vector && this == (Vector)obj;
		}

		public override int GetHashCode()
		{
			return X.GetHashCode() ^ (Y.GetHashCode() << 2) ^ (Z.GetHashCode() >> 2);
		}
	}
}
