namespace Brarovo.Softphone.Host
{
	/// <summary>
	/// Incoming call as pjsua reports it.
	/// </summary>
	internal sealed class IncomingCall
	{
		public IncomingCall(string number, string name)
		{
			Number = number;
			Name = name;
		}

		public string Number { get; }

		public string Name { get; }
	}
}
