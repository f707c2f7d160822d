// Stand-in for Unity: type shells the owner fills in (exploration, to be replaced).
namespace UnityEngine
{
	public partial class Animator
	{
	}
	public partial class Camera
	{
	}
	public partial class Canvas
	{
	}
	public partial class CanvasRenderer
	{
	}
	public partial class Material
	{
	}
	public partial class Ray
	{
	}
	public partial class RaycastHit
	{
	}
	public partial class RectTransform
	{
	}
	public partial class Sprite
	{
	}
	public partial class Physics
	{
	}
	public partial class RectTransformUtility
	{
	}
	public partial class Screen
	{
	}
}
