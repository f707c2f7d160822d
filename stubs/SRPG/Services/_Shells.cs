// Stand-in for the game's data and services: type shells the owner fills in (exploration, to be replaced).
namespace SRPG
{
	public partial class GameManager
	{
	}
	public partial class PlayerData
	{
	}
	public partial class PartyData
	{
	}
	public partial class SupportData
	{
	}
	public partial class UnitData
	{
	}
	public partial class JobData
	{
	}
	public partial class QuestParam
	{
	}
	public partial class MasterParam
	{
	}
	public partial class GameSettings
	{
	}
	public partial class GameUtility
	{
	}
	public partial class AssetPath
	{
	}
	public partial class AssetDownloader
	{
	}
	public partial class AssetDownloadCache
	{
	}
	public partial class AssetBundleSceneLoader
	{
	}
	public partial class LoadRequest
	{
	}
	public partial class MySound
	{
	}
	public partial class FadeManager
	{
	}
	public partial class EventScript
	{
		public class Sequence { }
	}
	public partial class FlowNode_TutorialTrigger
	{
	}
	public partial class MyPhoton
	{
		public class MyRoom { }
		public class MyPlayer { }
	}
	public partial class JSON_MyPhotonRoomParam
	{
	}
	public partial class JSON_MyPhotonPlayerParam
	{
		public class UnitDataElem { }
	}
	public class PunMonoSingleton<T> : UnityEngine.MonoBehaviour where T : UnityEngine.MonoBehaviour { public static T Instance { get { return null; } } }
}
