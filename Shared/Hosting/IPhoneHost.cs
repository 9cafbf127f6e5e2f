namespace Brarovo.Softphone.Shared.Hosting
{
    /// <summary>
    /// Host process that runs one phone.
    /// </summary>
    public interface IPhoneHost
    {
        IPhone Create(PhoneSettings settings);

        void Shutdown();
    }
}
