namespace HIDWiimote.UserModeLib
{
	/// <summary>
	/// Reports information about the Wii Remote state, including any battery level information the Wii Remote can report
	/// </summary>
	public class Status
	{
		/// <summary>
		/// Initializes the Status class with a default LED state
		/// </summary>
		public Status()
		{
			//Default constructor
			SetLEDState(0);
		}

		/// <summary>
		/// Initializes the Status class from a status report's LED flags byte and battery level
		/// </summary>
		internal Status(byte LEDs, byte BatteryLevel)
		{
			SetLEDState(LEDs);
			m_BatteryLevel = BatteryLevel;
		}

		/// <summary>
		/// The state of the Wii Remote LED's. LED 1 is array element 0
		/// </summary>
		public bool[] LEDState
		{
			get
			{
				return m_LEDState;
			}
			set
			{
				m_LEDState = value;
			}
		}

		/// <summary>
		/// The battery level of the Wii Remote
		/// </summary>
		public byte BatteryLevel
		{
			get
			{
				return m_BatteryLevel;
			}
			set
			{
				m_BatteryLevel = value;
			}
		}

		public Extension Extension
		{
			get
			{
				return m_Extension;
			}
			set
			{
				m_Extension = value;
			}
		}

		/// <summary>
		/// Only the high nibble is read: bit 4 is LED 1 up to bit 7 for LED 4, so 0x30 lights LEDs
		/// 1 and 2, and the low nibble is ignored.
		/// </summary>
		private void SetLEDState(byte LEDs)
		{
			// A fresh array is allocated, so arrays handed out earlier by LEDState keep their old
			// values.
			m_LEDState = new bool[4];
			//LED1 set = LED1 bool true    LED1 clear = LED1 bool false
			m_LEDState[0] = (LEDs & 0x10) != 0;

			//Check LED2
			m_LEDState[1] = (LEDs & 0x20) != 0;

			//Check LED3
			m_LEDState[2] = (LEDs & 0x40) != 0;

			//Check LED4
			m_LEDState[3] = (LEDs & 0x80) != 0;
		}

		/// <summary>
		/// Holds four entries with LED 1 at index 0, but the LEDState setter stores any array it is
		/// given without checking its length.
		/// </summary>
		private bool[] m_LEDState = new bool[4];
		private byte m_BatteryLevel = 0;
		private Extension m_Extension;
	}
}
