// Stand-in for the game's battle HUD parts (direction arrows, action counters, height display, gauges, unit queue, item icon): state only, nothing drawn.
using UnityEngine;

namespace SRPG
{
	public class DirectionArrow : MonoBehaviour
	{
		public enum ArrowStates
		{
			Close,
			Open,
			Press,
		}

		public ArrowStates State;
	}

	public class ArenaActionCount : MonoBehaviour
	{
		public uint ActionCount;

		/// <summary>
		/// The count-change effect; nothing is drawn.
		/// </summary>
		public void PlayEffect()
		{
		}
	}

	public class MapHeight : MonoBehaviour
	{
		/// <summary>
		/// The unit whose grid height is shown; null shows Height.
		/// </summary>
		public Unit FocusUnit;
		public int Height;
	}

	public class UnitGauge : MonoBehaviour
	{
	}

	public class UnitQueue : MonoBehaviour
	{
		public static UnitQueue Instance { get; private set; }

		private void Awake()
		{
			Instance = this;
		}

		private void OnDestroy()
		{
			if (Instance == this)
			{
				Instance = null;
			}
		}

		/// <summary>
		/// Refreshes one unit's entry; the order itself is read from the battle, nothing is drawn.
		/// </summary>
		public void Refresh(Unit unit)
		{
		}

		/// <summary>
		/// Rebuilds the queue from the given offset; nothing is drawn.
		/// </summary>
		public void Refresh(int offset)
		{
		}
	}

	public class ItemIcon : MonoBehaviour
	{
		public ItemData Item;

		/// <summary>
		/// Takes the item bound to this object or a parent (see DataSource).
		/// </summary>
		public void UpdateValue()
		{
			Item = DataSource.FindDataOfClass<ItemData>(gameObject, Item);
		}
	}
}
