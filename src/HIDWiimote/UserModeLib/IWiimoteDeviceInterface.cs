using System;

namespace HIDWiimote.UserModeLib
{
    /// <summary>
    /// A Wii Remote device interface handed out by the WiimoteDeviceInterfaceDiscoverer
    /// </summary>
    public interface IWiimoteDeviceInterface
    {
        /// <summary>
        /// Occurs when the Device Interface is disconnected
        /// </summary>
        event EventHandler DeviceRemoved;

        /// <summary>
        /// Occurs when a device status report is requested or received by the driver
        /// </summary>
        event EventHandler<Status> StatusUpdate;

        /// <summary>
        /// Causes the Library to disconnect from the device it is currently connected to
        /// </summary>
        void Disconnect();
    }
}
