// Stand-in for the game's map and unit views: type shells the owner fills in (exploration, to be replaced).
namespace SRPG
{
	public partial class TacticsUnitController
	{
		public class ShieldState { }
	}
	public partial class TacticsSceneRoot
	{
	}
	public partial class TacticsCameraController
	{
	}
	public partial class TacticsSceneSettings
	{
	}
	public partial class BattleSceneSettings
	{
	}
	public partial class ObjectAnimator
	{
	}
	public partial class FadeController
	{
	}
	public partial class MapPickup
	{
	}
	public partial class TreasureBox
	{
	}
	public partial class UnitCursor
	{
	}
	public partial class SkillSequence
	{
	}
	public partial class DropItemEffect
	{
	}
	public partial class DropGoldEffect
	{
	}
	public partial class GemParticle
	{
	}
	public partial class OneShotParticle
	{
	}
}
