// Stand-in for the game's battle JSON contracts: the battle the server (or the party screen) hands over.
using System;

namespace SRPG
{
	[Serializable]
	public class Json_Battle
	{
		public long btlid;
		public Json_BtlInfo btlinfo;
	}

	[Serializable]
	public class Json_BtlInfo
	{
		public Json_BtlUnit[] units;
		public Json_BtlHelp help = new Json_BtlHelp();
		public string key;
		public int seed;
		public long start_at;
	}

	/// <summary>The friend's unit lent to the battle.</summary>
	[Serializable]
	public class Json_BtlHelp
	{
		public Json_Unit unit;
	}

	/// <summary>A party slot: the unique id of the player's unit in it (0: empty).</summary>
	[Serializable]
	public class Json_BtlUnit
	{
		public int iid;
	}

	[Serializable]
	public class Json_Unit
	{
		public long iid;
		public string iname;
		public int exp;
		public int lv;
		public int plus;
		public int rare;
		public Json_MasterAbility abil;
		public Json_UnitSelectable select;
		public Json_Job[] jobs;
	}

	[Serializable]
	public class Json_MasterAbility
	{
		public long iid;
		public string iname;
		public int exp;
	}

	[Serializable]
	public class Json_UnitSelectable
	{
		public long job;
	}

	[Serializable]
	public class Json_Job
	{
		public long iid;
		public string iname;
		public int rank;
		public string cur_skin;
		public Json_Equip[] equips;
		public Json_Ability[] abils;
		public Json_Artifact[] artis;
		public Json_JobSelectable select;
	}

	[Serializable]
	public class Json_Equip
	{
		public long iid;
		public string iname;
		public int exp;
	}

	[Serializable]
	public class Json_Ability
	{
		public long iid;
		public string iname;
		public int exp;
	}

	[Serializable]
	public class Json_Artifact
	{
		public long iid;
		public string iname;
		public int exp;
		public int rare;
		public int okini;
	}

	[Serializable]
	public class Json_JobSelectable
	{
		public long[] abils;
	}
}
