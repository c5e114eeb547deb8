// Stand-in for the Unity engine (a host that is not rebuilt here): the UI types that the Lua
// binding names, with no members beyond what a script can create.
namespace UnityEngine
{
	public struct Vector2 { }
}

namespace UnityEngine.Events
{
	public class UnityEvent<T0> { }
}

namespace UnityEngine.UI
{
	public class ScrollRect : MonoBehaviour
	{
		public class ScrollRectEvent : Events.UnityEvent<Vector2> { }
	}
}
