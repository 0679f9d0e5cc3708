using System.Runtime.InteropServices;

namespace HIDWiimote.UserModeLib
{
	/// <summary>
	/// The <c>State</c> class represents that current state of a synthetic managed code Wii Remote.
	/// </summary>
	public class State
	{
		/// <summary>
		/// Default constructor for the State class
		/// </summary>
		public State()
		{
			// A new Status starts with every LED off (SetLEDState(0)) and battery level 0.
			m_Status = new Status();
			// Every State starts in pass-through mode, whatever the options below say.
			mode = DriverMode.PassThrough;
		}

		/// <summary>
		/// The mode the Wii Remote is currently operating in
		/// </summary>
		public DriverMode Mode
		{
			get
			{
				return mode;
			}
			set
			{
				mode = value;
			}
		}

		/// <summary>
		/// Status information about the Wii Remote
		/// </summary>
		public Status Status
		{
			get
			{
				return m_Status;
			}
			// The whole Status object is replaced and null is accepted, so readers of Status must
			// allow for null.
			set
			{
				m_Status = value;
			}
		}

		/// <summary>
		/// Enables the X axis accelerometer of the Wii Remote.
		/// </summary>
		public bool EnableWiimoteXAxisAccelerometer
		{
			// U1 marshals the bool as a single byte rather than the four-byte Win32 BOOL, so
			// native code reading these flags must use a one-byte value; the same holds for each
			// flag below.
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return enableWiimoteXAxisAccelerometer;
			}
			[param: MarshalAs(UnmanagedType.U1)]
			set
			{
				enableWiimoteXAxisAccelerometer = value;
			}
		}
		/// <summary>
		/// Enables the Y axis accelerometer of the Wii Remote.
		/// </summary>
		public bool EnableWiimoteYAxisAccelerometer
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return enableWiimoteYAxisAccelerometer;
			}
			[param: MarshalAs(UnmanagedType.U1)]
			set
			{
				enableWiimoteYAxisAccelerometer = value;
			}
		}

		/// <summary>
		/// When true swaps the right and left mouse buttons around.
		/// </summary>
		public bool SwapMouseButtons
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return swapMouseButtons;
			}
			[param: MarshalAs(UnmanagedType.U1)]
			set
			{
				swapMouseButtons = value;
			}
		}

		/// <summary>
		/// When true swaps the triggers and the shoulder buttons.
		/// </summary>
		public bool SwapTriggerAndShoulder
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return swapTriggerAndShoulder;
			}
			[param: MarshalAs(UnmanagedType.U1)]
			set
			{
				swapTriggerAndShoulder = value;
			}
		}

		/// <summary>
		/// When true the triggers are split.
		/// </summary>
		public bool SplitTrigger
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return splitTrigger;
			}
			[param: MarshalAs(UnmanagedType.U1)]
			set
			{
				splitTrigger = value;
			}
		}

		/// <summary>
		/// When true the triggers are mapped as an axis.
		/// </summary>
		public bool MapTriggerAsAxis
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return mapTriggerAsAxis;
			}
			[param: MarshalAs(UnmanagedType.U1)]
			set
			{
				mapTriggerAsAxis = value;
			}
		}

		/// <summary>
		/// When true the triggers are mapped as buttons.
		/// </summary>
		public bool MapTriggerAsButtons
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return mapTriggerAsButtons;
			}
			[param: MarshalAs(UnmanagedType.U1)]
			set
			{
				mapTriggerAsButtons = value;
			}
		}

		private DriverMode mode;
		private Status m_Status;
		/// <summary>
		/// All input options start off, and each flag is stored on its own: nothing here stops
		/// MapTriggerAsAxis and MapTriggerAsButtons from both being true.
		/// </summary>
		private bool enableWiimoteXAxisAccelerometer = false;
		private bool enableWiimoteYAxisAccelerometer = false;
		private bool swapMouseButtons = false;
		private bool swapTriggerAndShoulder = false;
		private bool splitTrigger = false;
		private bool mapTriggerAsAxis = false;
		private bool mapTriggerAsButtons = false;
	}
}
