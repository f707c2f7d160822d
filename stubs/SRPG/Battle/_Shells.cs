// Stand-in for the battle rules: type shells the owner fills in (exploration, to be replaced).
namespace SRPG
{
	public partial class BattleCore
	{
		public enum QuestResult { Pending, Win, Lose, Retire, Draw }
		public class UnitResult { }
	}
	public partial class Unit
	{
		public class UnitDrop { }
		public class DropItem { }
	}
	public partial class BattleMap
	{
	}
	public partial class Grid
	{
	}
	public partial class CommandResult
	{
	}
	public partial class SkillData
	{
	}
	public partial class SkillParam
	{
	}
	public partial class AbilityData
	{
	}
	public partial class ItemData
	{
	}
	public partial class BuffBit
	{
	}
	public partial class LogDead
	{
	}
	public partial class LogMapEvent
	{
	}
	public partial class LogMapMove
	{
	}
	public partial class LogRevive
	{
	}
	public partial class LogSkill
	{
	}
	public partial class LogUnitEntry
	{
	}
	public partial class Json_Ability
	{
	}
	public partial class Json_Artifact
	{
	}
	public partial class Json_Battle
	{
	}
	public partial class Json_BtlInfo
	{
	}
	public partial class Json_BtlUnit
	{
	}
	public partial class Json_Equip
	{
	}
	public partial class Json_Job
	{
	}
	public partial class Json_JobSelectable
	{
	}
	public partial class Json_MasterAbility
	{
	}
	public partial class Json_Unit
	{
	}
	public partial class Json_UnitSelectable
	{
	}
	public partial class MultiPlayResumeBuff
	{
	}
	public partial class MultiPlayResumeParam
	{
	}
	public partial class MultiPlayResumeSkillData
	{
	}
	public partial class MultiPlayResumeUnitData
	{
	}
	public partial class Network
	{
	}
}
