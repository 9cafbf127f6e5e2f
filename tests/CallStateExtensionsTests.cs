/*
 * Checks where the IsRinging, IsInCall and IsCallEnded extensions place each CallState. Where
 * keeps declaration order, so each expected array lists its states in enum order. Ringing appears
 * in none of the three arrays, so the test expects all three checks to be false for it.
 */
namespace Brarovo.Softphone.Host.Tests
{
    using System;
    using System.Linq;

    using Brarovo.Softphone.Host.Extensions;
    using Brarovo.Softphone.Shared;

    using Xunit;

    public sealed class CallStateExtensionsTests
    {
        [Fact]
        public void States_AreRingingInCallOrEnded_ByTheirOrder()
        {
            var states = Enum.GetValues(typeof(CallState)).Cast<CallState>().ToArray();

            Assert.Equal(new[] { CallState.Forwarding, CallState.Trying, CallState.Incoming, CallState.Early }, states.Where(s => s.IsRinging()).ToArray());
            Assert.Equal(new[] { CallState.Connected, CallState.Active, CallState.Closed }, states.Where(s => s.IsInCall()).ToArray());
            Assert.Equal(new[] { CallState.Busy, CallState.Ended }, states.Where(s => s.IsCallEnded()).ToArray());
        }
    }
}
