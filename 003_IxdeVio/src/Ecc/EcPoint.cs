/*
 * Stores a curve point as two word arrays; update and newCopy copy the words into the point's own
 * arrays rather than keeping the caller's, and Cleanup zeroes them in place.
 */
using System;

namespace IxdeVio
{
	// Affine point of a curve over GF(2^m); (0, 0) is the point at infinity
	public class EcPoint
	{
		public uint[] x;
		public uint[] y;

		public EcPoint()
		{
			x = new uint[BaseField.WL];
			y = new uint[BaseField.WL];
		}

		public EcPoint(string hexX, string hexY)
		{
			x = BaseField.getElement(hexX);
			y = BaseField.getElement(hexY);
		}

		public EcPoint(uint[] x, uint[] y) : this()
		{
			update(x, y);
		}

		public bool isInfinity()
		{
			for (int i = 0; i < BaseField.WL; i++) {
				if (x[i] != 0 || y[i] != 0)
					return false;
			}
			return true;
		}

		public void update(uint[] x, uint[] y)
		{
			Array.Copy(x, this.x, BaseField.WL);
			Array.Copy(y, this.y, BaseField.WL);
		}

		public EcPoint newCopy()
		{
			return new EcPoint(x, y);
		}

		/// <summary>
		/// Zeroing leaves the point equal to the point at infinity, as isInfinity tests it.
		/// </summary>
		public void Cleanup()
		{
			Array.Clear(x, 0, x.Length);
			Array.Clear(y, 0, y.Length);
		}
	}
}
