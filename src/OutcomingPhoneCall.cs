/*
 * An outgoing call with no ringtone to stop, so null goes to the base; Terminate hangs up the
 * owning phone.
 */
namespace Brarovo.Softphone.Host
{
    using Brarovo.Softphone.Shared;

    internal sealed class OutcomingPhoneCall : PhoneCall, IOutcomingPhoneCall
    {
        public OutcomingPhoneCall(Phone phone, string number)
            : base(phone, number, null)
        {
        }

        protected override void Terminate()
        {
            this.Phone.HangUp();
        }
    }
}
