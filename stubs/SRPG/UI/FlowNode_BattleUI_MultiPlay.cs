// Stand-in for the game's multiplay battle UI node: the stamp window and the revive / continue / sync windows, shown and hidden as real objects.
using UnityEngine;

namespace SRPG
{
	public class FlowNode_BattleUI_MultiPlay : FlowNode
	{
		/// <summary>
		/// Whether the screen checks the random state of the players for cheating.
		/// </summary>
		public bool CheckRandCheat;
		public StampWindow StampWindow;
		public GameObject SelectRevive;
		public GameObject WaitRevive;
		public GameObject SelectContinue;
		public GameObject WaitContinue;
		public GameObject OtherPlayerSync;

		public bool StampWindowIsOpened
		{
			get
			{
				return StampWindow != null && StampWindow.gameObject.activeInHierarchy;
			}
		}

		/// <summary>
		/// The windows are this object's children, made here when the UI object comes without
		/// them; all start closed.
		/// </summary>
		private void Awake()
		{
			Transform t = transform;
			StampWindow = UIUtility.Child(t, StampWindow, "StampWindow");
			if (StampWindow.Prefabs == null)
			{
				// The window's stamps: blank placeholder prefabs.
				StampWindow.Prefabs = new GameObject[] { Resources.Load<GameObject>("UI/Stamp0"), Resources.Load<GameObject>("UI/Stamp1") };
			}
			SelectRevive = UIUtility.Child(t, SelectRevive, "SelectRevive");
			WaitRevive = UIUtility.Child(t, WaitRevive, "WaitRevive");
			SelectContinue = UIUtility.Child(t, SelectContinue, "SelectContinue");
			WaitContinue = UIUtility.Child(t, WaitContinue, "WaitContinue");
			OtherPlayerSync = UIUtility.Child(t, OtherPlayerSync, "OtherPlayerSync");
			CloseAll();
		}

		/// <summary>
		/// Closes every window of the node.
		/// </summary>
		public void CloseAll()
		{
			StampWindow.gameObject.SetActive(false);
			SelectRevive.SetActive(false);
			WaitRevive.SetActive(false);
			SelectContinue.SetActive(false);
			WaitContinue.SetActive(false);
			OtherPlayerSync.SetActive(false);
		}

		public override void OnActivate(int pinID)
		{
		}

		public void OnMapStart()
		{
		}

		public void OnMapEnd()
		{
			CloseAll();
		}

		public void StartSelectRevive() { SelectRevive.SetActive(true); }
		public void ShowWaitRevive() { WaitRevive.SetActive(true); }
		public void HideWaitRevive() { WaitRevive.SetActive(false); }
		public void StartSelectContinue() { SelectContinue.SetActive(true); }
		public void ShowWaitContinue() { WaitContinue.SetActive(true); }
		public void HideWaitContinue() { WaitContinue.SetActive(false); }
		public void OnOtherPlayerSyncStart() { OtherPlayerSync.SetActive(true); }
		public void OnOtherPlayerSyncEnd() { OtherPlayerSync.SetActive(false); }
	}

	public class StampWindow : MonoBehaviour
	{
		/// <summary>
		/// The stamp the player picked, an index into Sprites and Prefabs.
		/// </summary>
		public int SelectStampID;
		public Sprite[] Sprites;
		public GameObject[] Prefabs;
	}
}
