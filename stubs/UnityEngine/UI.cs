// Stand-in for Unity's UI components: Image, Selectable and GraphicRaycaster (nothing is drawn).
namespace UnityEngine.UI
{
	public class Image : MonoBehaviour
	{
		public Sprite sprite;
	}

	public class Selectable : MonoBehaviour
	{
		public bool interactable = true;
	}

	public class GraphicRaycaster : MonoBehaviour
	{
	}
}
