namespace HIDWiimote.UserModeLib
{
	/// <summary>
	/// The extension connected to a Wii Remote
	/// </summary>
	public enum Extension
	{
		None
	}
}
