/*
 * Affine prime-curve point that keeps the two BigInt coordinates as given, without copying.
 */
namespace IxdeVio
{
	public class EcPointX962
	{
		internal BigInt x, y;

		public EcPointX962(BigInt x, BigInt y)
		{
			this.x = x;
			this.y = y;
		}
	}
}
