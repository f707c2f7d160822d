// Stand-in for Unity's UI system: type shells the owner fills in (exploration, to be replaced).
namespace UnityEngine.UI
{
	public partial class GraphicRaycaster
	{
	}
	public partial class Image
	{
	}
	public partial class Selectable
	{
	}
}
