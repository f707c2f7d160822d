// Stand-in for the game's unit data: a unit the player or a friend owns, its jobs and what they hold (equips, abilities, artifacts).
using System;
using System.Collections.Generic;

namespace SRPG
{
	/// <summary>A unit: its identity, level and base stats, and its jobs.</summary>
	[Serializable]
	public class UnitData
	{
		public long UniqueID;
		public string iname;
		public string name;
		public int lv = 1;
		public int rare;
		public int AwakeLv;
		public int hp;
		public int atk;
		public int def;
		public int mov;
		public int jump;
		/// <summary>Chances in percent: to miss a hit on it, of a critical hit it deals, to guard a hit.</summary>
		public int avoid;
		public int cri;
		public int guard;
		public JobData[] Jobs = new JobData[0];
		/// <summary>Index into Jobs of the job the unit has on.</summary>
		public int job;
		public AbilityData MasterAbility;

		public JobData CurrentJob
		{
			get { return job >= 0 && job < Jobs.Length ? Jobs[job] : null; }
		}
	}

	[Serializable]
	public class JobData
	{
		public long UniqueID;
		public string JobID;
		public int Rank;
		public EquipData[] Equips = new EquipData[0];
		public List<AbilityData> LearnAbilitys = new List<AbilityData>();
		/// <summary>One entry per artifact slot; null for an empty slot.</summary>
		public ArtifactData[] ArtifactDatas;
		public string SelectedSkin;
		/// <summary>The unique IDs of the abilities set in the job's slots.</summary>
		public long[] AbilitySlots = new long[0];
	}

	[Serializable]
	public class EquipData
	{
		public long UniqueID;
		public string ItemID;
		public int Exp;
	}

	[Serializable]
	public class ArtifactData
	{
		public long UniqueID;
		public ArtifactParam ArtifactParam;
		public int Exp;
		public int Rarity;
		public bool IsFavorite;
	}

	[Serializable]
	public class ArtifactParam
	{
		public string iname;
	}
}
