namespace SpaceElevator.Client.Mac
{
	/// <summary>
	/// Held by AppDelegate for messages between the app's parts; it carries none yet.
	/// </summary>
	internal class Messenger
	{
	}
}
