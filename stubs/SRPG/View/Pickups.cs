// Stand-in for the game's treasure views: the pickup point on a gimmick, the dropped treasure box, and the item and gold drop effects; they draw nothing and go away on their own.
using UnityEngine;

namespace SRPG
{
	/// <summary>The point on a gimmick a unit picks it up at.</summary>
	public class MapPickup : MonoBehaviour
	{
		public delegate void PickupEvent();

		/// <summary>Called when a unit's pickup reaches the gimmick.</summary>
		public PickupEvent OnPickup;

		/// <summary>Where the dropped item shows, from the gimmick's root.</summary>
		public Vector3 DropEffectOffset = new Vector3(0f, 1f, 0f);

		public void Pickup()
		{
			if (OnPickup != null)
			{
				OnPickup();
			}
		}
	}

	/// <summary>A box a dead enemy leaves; once shown it opens, drops its item and gold, and is gone.</summary>
	public class TreasureBox : MonoBehaviour
	{
		private const float OPEN_TIME = 0.5f;

		private Unit.DropItem mItem;
		private DropItemEffect mItemTemplate;
		private int mGold;
		private DropGoldEffect mGoldTemplate;
		private float mTime;

		public void Open(Unit.DropItem item, DropItemEffect itemTemplate, int gold, DropGoldEffect goldTemplate)
		{
			mItem = item;
			mItemTemplate = itemTemplate;
			mGold = gold;
			mGoldTemplate = goldTemplate;
			mTime = 0f;
		}

		private void Update()
		{
			mTime += Time.deltaTime;
			if (mTime < OPEN_TIME)
			{
				return;
			}
			if (mItem != null && mItemTemplate != null)
			{
				Instantiate(mItemTemplate, transform.position, Quaternion.identity).DropItem = mItem;
			}
			if (mGold > 0 && mGoldTemplate != null)
			{
				Instantiate(mGoldTemplate, transform.position, Quaternion.identity).Gold = mGold;
			}
			Destroy(gameObject);
		}
	}

	/// <summary>Shows a dropped item for a while once it is given one.</summary>
	public class DropItemEffect : MonoBehaviour
	{
		private const float SHOW_TIME = 1f;

		private float mTime;

		public Unit.DropItem DropItem;

		private void Update()
		{
			if (DropItem == null)
			{
				return;
			}
			mTime += Time.deltaTime;
			if (mTime >= SHOW_TIME)
			{
				Destroy(gameObject);
			}
		}
	}

	/// <summary>Shows dropped gold for a while once it is given an amount.</summary>
	public class DropGoldEffect : MonoBehaviour
	{
		private const float SHOW_TIME = 1f;

		private float mTime;

		public int Gold;

		private void Update()
		{
			if (Gold <= 0)
			{
				return;
			}
			mTime += Time.deltaTime;
			if (mTime >= SHOW_TIME)
			{
				Destroy(gameObject);
			}
		}
	}
}
