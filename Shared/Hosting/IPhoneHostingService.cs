namespace Brarovo.Softphone.Shared.Hosting
{
    /// <summary>
    /// Service of the application that the started host connects to.
    /// </summary>
    public interface IPhoneHostingService
    {
        void Connect(IPhoneHost host, int pid);
    }
}
