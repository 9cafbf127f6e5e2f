/*
 * Sorts CallState values by their place in the enum. Values after Closed, and Busy, count as
 * ended. Connected through Closed count as in a call. Four named states count as ringing.
 */
using Brarovo.Framework.Common;
using Brarovo.Softphone.Shared;

namespace Brarovo.Softphone.Host.Extensions
{
	internal static class CallStateExtensions
	{
		public static bool IsCallEnded(this CallState state)
		{
			return state > CallState.Closed || state == CallState.Busy;
		}

		public static bool IsInCall(this CallState state)
		{
			return state <= CallState.Closed && state >= CallState.Connected;
		}

		public static bool IsRinging(this CallState state)
		{
			return state.In(CallState.Forwarding, CallState.Trying, CallState.Incoming, CallState.Early);
		}
	}
}
