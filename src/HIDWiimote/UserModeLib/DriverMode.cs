namespace HIDWiimote.UserModeLib
{
	/// <summary>
	/// The modes a Wii Remote can operate in
	/// </summary>
	public enum DriverMode
	{
		PassThrough
	}
}
