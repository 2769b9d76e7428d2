using Microsoft.Graph.Calls;

namespace Quabelix.TeamsSDK
{
	/// <summary>
	/// Called by the client. SetStatefulCall runs after the call is created, and
	/// StatefulCallRemoved runs at most once afterwards.
	/// </summary>
	public interface IGraphCallHandler
	{
		void SetStatefulCall(ICall statefulCall);
		void StatefulCallRemoved();
	}
}
