// Stand-in for the game's UI: type shells the owner fills in (exploration, to be replaced).
namespace SRPG
{
	public partial class FlowNode_BattleUI
	{
	}
	public partial class FlowNode_BattleUI_MultiPlay
	{
	}
	public partial class UnitCommands
	{
		public class YesNoEvent { }
		public class CommandTypes { }
		public class ButtonTypes { }
		public class MapExitEvent { }
	}
	public partial class UnitAbilitySkillList
	{
	}
	public partial class SkillTargetWindow
	{
	}
	public partial class DirectionArrow
	{
	}
	public partial class DamagePopup
	{
	}
	public partial class SkillNamePlate
	{
	}
	public partial class BuffEffectText
	{
	}
	public partial class CondEffectText
	{
	}
	public partial class DelayStart
	{
	}
	public partial class ArenaActionCount
	{
	}
	public partial class MapHeight
	{
	}
	public partial class TouchController
	{
		public class DragEvent { }
		public class ClickEvent { }
	}
	public partial class SRPG_TouchInputModule
	{
	}
	public partial class VirtualStick
	{
	}
	public partial class CanvasStack
	{
	}
	public partial class NullGraphic
	{
	}
	public partial class SRPG_CanvasScaler
	{
	}
	public partial class GUIEventListener
	{
	}
	public partial class ButtonExt
	{
		public class ButtonClickEvent { }
	}
	public partial class UnitGauge
	{
	}
	public partial class UnitQueue
	{
	}
	public partial class ProgressWindow
	{
	}
	public partial class UIUtility
	{
	}
	public partial class LocalizedText
	{
	}
	public partial class DataSource
	{
	}
	public partial class GameObjectID
	{
	}
	public partial class GameParameter
	{
	}
	public partial class QuestAssets
	{
	}
	public partial class BadStatusEffects
	{
	}
	public partial class ItemIcon
	{
	}
}
