/*
 * An incoming call whose Terminate hangs up the owning phone; its ringtone stopper is passed to
 * the base call.
 */
namespace Brarovo.Softphone.Host
{
    using System;

    using Brarovo.Softphone.Shared;

    internal sealed class IncomingPhoneCall : PhoneCall, IIncomingPhoneCall
    {
        public IncomingPhoneCall(Phone phone, string number, Action stopRingtone)
            : base(phone, number, stopRingtone)
        {
        }

        protected override void Terminate()
        {
            this.Phone.HangUp();
        }
    }
}
