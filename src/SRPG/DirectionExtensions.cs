using UnityEngine;

namespace SRPG
{
	public static class DirectionExtensions
	{
		/// <summary>The rotation that faces the direction: +Z is yaw 0, +X is yaw 90.</summary>
		public static Quaternion ToRotation(this EUnitDirection direction)
		{
			switch (direction)
			{
			case EUnitDirection.PositiveX:
				return Quaternion.Euler(0f, 90f, 0f);
			case EUnitDirection.NegativeX:
				return Quaternion.Euler(0f, 270f, 0f);
			case EUnitDirection.NegativeZ:
				return Quaternion.Euler(0f, 180f, 0f);
			default:
				return Quaternion.identity;
			}
		}
	}
}
