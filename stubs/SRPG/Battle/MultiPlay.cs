// Stand-in for the game's multiplay battle state exchange: the resume snapshot a host sends, the network resume states and the seeded random generator both sides share.
using System;
using System.Collections.Generic;

namespace SRPG
{
	public static class Network
	{
		public enum ResumeStates
		{
			Waiting,
			Success,
		}
	}

	/// <summary>The whole battle state a player joining a running battle takes over.</summary>
	[Serializable]
	public class MultiPlayResumeParam
	{
		public MultiPlayResumeUnitData[] unit = new MultiPlayResumeUnitData[0];
		public int unitcastindex;
		public uint[] rndseed = new uint[0];
		public uint[] dmgrndseed = new uint[0];
		public int seed;
		public int damageseed;
		public int unitstartcount;
		public int treasurecount;
	}

	[Serializable]
	public class MultiPlayResumeUnitData
	{
		public string name;
		public int hp;
		public int gem;
		public int dir;
		public int x;
		public int y;
		public int target;
		public int ragetarget;
		public int aiindex;
		public int aiturn;
		public int casttarget;
		public string castskill;
		public int casttime;
		public int castindex;
		public int grid_w;
		public int grid_h;
		public int[] castgrid;
		public Grid targetgrid;
		public int chargetime;
		public int isDead;
		public int deathcnt;
		public int autojewel;
		public int waitturn;
		public int moveturn;
		public int actcnt;
		public int turncnt;
		public int search;
		public int trgcnt;
		public string[] skillname;
		public int[] skillcnt;
		public MultiPlayResumeBuff[] buff = new MultiPlayResumeBuff[0];
		public MultiPlayResumeBuff[] cond = new MultiPlayResumeBuff[0];
	}

	/// <summary>A buff or condition of a unit, with the units it refers to as indices into AllUnits.</summary>
	[Serializable]
	public class MultiPlayResumeBuff
	{
		public int unitindex;
		public int checkunit;
		public int timing;
		public int condition;
		public int turn;
		public bool passive;
		public int type;
		public int calc;
		public string iname;
	}

	/// <summary>A resumed buff or condition with its units and skill found again.</summary>
	public class MultiPlayResumeSkillData
	{
		public Unit user;
		public Unit check;
		public SkillData skill;
	}

	/// <summary>xorshift128: the same seed gives the same numbers on every client.</summary>
	public class RandXorshift
	{
		private uint[] mSeed = new uint[4];

		public RandXorshift(uint seed = 0)
		{
			Seed(seed);
		}

		public void Seed(uint seed)
		{
			mSeed[0] = 123456789u ^ seed;
			mSeed[1] = 362436069u;
			mSeed[2] = 521288629u;
			mSeed[3] = 88675123u;
		}

		public uint Get()
		{
			uint t = mSeed[0] ^ (mSeed[0] << 11);
			mSeed[0] = mSeed[1];
			mSeed[1] = mSeed[2];
			mSeed[2] = mSeed[3];
			mSeed[3] = (mSeed[3] ^ (mSeed[3] >> 19)) ^ (t ^ (t >> 8));
			return mSeed[3];
		}

		public uint[] GetSeed()
		{
			return (uint[])mSeed.Clone();
		}

		public void SetSeed(int index, uint value)
		{
			mSeed[index] = value;
		}

		public RandXorshift Clone()
		{
			RandXorshift copy = new RandXorshift();
			mSeed.CopyTo(copy.mSeed, 0);
			return copy;
		}
	}
}
