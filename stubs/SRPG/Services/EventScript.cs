// Stand-in for the game's quest event scripts: the events a quest has each play a sequence that runs for its length (nothing is shown).
using System.Collections.Generic;
using UnityEngine;

namespace SRPG
{
	public class EventScript : MonoBehaviour
	{
		/// <summary>A playing event: it plays until its length has passed.</summary>
		public class Sequence : MonoBehaviour
		{
			public float Length;
			private float mTime;

			public bool IsPlaying
			{
				get { return mTime < Length; }
			}

			private void Update()
			{
				mTime += Time.deltaTime;
			}
		}

		/// <summary>The events that play: "PostMapLoad", "Start", "UnitStart", "UnitHPChange", "QuestWin".</summary>
		public List<string> Triggers = new List<string>();
		/// <summary>How long each event plays, in seconds.</summary>
		public float SequenceLength = 1f;

		public Sequence OnPostMapLoad()
		{
			return Play("PostMapLoad");
		}

		public Sequence OnStart(int index)
		{
			return Play("Start");
		}

		public Sequence OnUnitStart(TacticsUnitController controller)
		{
			return Play("UnitStart");
		}

		private Dictionary<Unit, int> mSeenHP = new Dictionary<Unit, int>();

		/// <summary>Plays once each time the unit's hp differs from when the script last saw it.</summary>
		public Sequence OnUnitHPChange(TacticsUnitController controller)
		{
			Unit unit = controller.Unit;
			int hp = (int)unit.CurrentStatus.param.hp;
			int seen;
			bool changed = mSeenHP.TryGetValue(unit, out seen) && seen != hp;
			mSeenHP[unit] = hp;
			return changed ? Play("UnitHPChange") : null;
		}

		public Sequence OnQuestWin()
		{
			return Play("QuestWin");
		}

		/// <summary>A new sequence for the trigger when the script has that event; null otherwise.</summary>
		private Sequence Play(string trigger)
		{
			if (!Triggers.Contains(trigger))
			{
				return null;
			}
			Sequence sequence = new GameObject("EventSequence_" + trigger).AddComponent<Sequence>();
			sequence.Length = SequenceLength;
			return sequence;
		}
	}
}
