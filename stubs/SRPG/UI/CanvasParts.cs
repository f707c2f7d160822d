// Stand-in for the game's canvas helpers and UI event components (canvas stack, null graphic, scaler, GUI listener, extended button).
using UnityEngine;

namespace SRPG
{
	public class CanvasStack : MonoBehaviour
	{
		public int Priority;
	}

	/// <summary>
	/// A raycast target that draws nothing.
	/// </summary>
	public class NullGraphic : MonoBehaviour
	{
	}

	public class SRPG_CanvasScaler : MonoBehaviour
	{
	}

	public class GUIEventListener : MonoBehaviour
	{
	}

	public class ButtonExt : MonoBehaviour
	{
		public delegate void ButtonClickEvent(GameObject go);

		/// <summary>
		/// Called with the button's object when it is tapped; a host taps by invoking it.
		/// </summary>
		public ButtonClickEvent OnClick;
	}
}
