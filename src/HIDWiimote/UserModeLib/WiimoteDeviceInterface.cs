using System;
using System.Linq;
using System.Threading;

namespace HIDWiimote.UserModeLib
{
    partial class WiimoteDeviceInterface : IWiimoteDeviceInterface
    {
        /// <summary>
        /// unchecked((int)0xFFFFFFFF) is -1; the class uses it as its invalid-handle marker, and
        /// Disconnect and CloseDevice reset the handle to the same value.
        /// </summary>
        public unsafe WiimoteDeviceInterface(string DeviceInterfacePath)
        {
            //Initialize members
            DeviceInterfaceHandle = (void*)unchecked((int)0xFFFFFFFF);
            ReaderThread = null;
            StopThread = false;
            m_DeviceInterfacePath = DeviceInterfacePath;
        }

        public string DeviceInterfacePath
        {
            get { return m_DeviceInterfacePath; }
            // The discoverer drops a device from its active list by this path when DeviceRemoved
            // fires, so changing it after discovery leaves the old path listed.
            set { m_DeviceInterfacePath = value; }
        }

        /// <summary>
        /// Occurs when the Device Interface is disconnected
        /// </summary>
        public virtual event EventHandler DeviceRemoved;
        protected virtual void raise_DeviceRemoved(object value0, System.EventArgs value1)
        {
            EventHandler value2;
            EventHandler _DeviceRemovedTemp1;

            // Handlers are copied to a local first so one unsubscribing on another thread between
            // the null check and the call cannot cause a null invoke.
            value2 = DeviceRemoved;
            _DeviceRemovedTemp1 = value2;
            if (_DeviceRemovedTemp1 != null)
            {
                // Disconnect raises this with null EventArgs, so handlers must not use e.
                _DeviceRemovedTemp1(value0, value1);
            }
        }

        /// <summary>
        /// Occurs when a device status report is requested or received by the driver
        /// </summary>
        public virtual event EventHandler<Status> StatusUpdate;
        protected virtual void raise_StatusUpdate(object value0, Status value1)
        {
            EventHandler<Status> value2;
            EventHandler<Status> _StatusUpdateTemp1;

            value2 = StatusUpdate;
            _StatusUpdateTemp1 = value2;
            if (_StatusUpdateTemp1 != null)
            {
                _StatusUpdateTemp1(value0, value1);
            }
        }

        /// <summary>
        /// Causes the Library to disconnect from the device it is currently connected to
        /// </summary>
        public virtual unsafe void Disconnect()
        {
            //Stop Threads
            StopContinousReader();
            //Close Device Interface Handle
            Module1.CloseHandle(DeviceInterfaceHandle);
            //Reset to an invalid handle
            this.DeviceInterfaceHandle = (void*)unchecked((int)0xFFFFFFFF);
            //Raise the DeviceRemoved event
            raise_DeviceRemoved(this, null);
        }

        /// <summary>
        /// Unlike Disconnect, this neither stops the reader thread nor raises DeviceRemoved, so the
        /// discoverer still lists the device as active.
        /// </summary>
        private unsafe void CloseDevice()
        {
            //Close the device interface
            Module1.CloseHandle(DeviceInterfaceHandle);
            //Reset to an invalid handle
            this.DeviceInterfaceHandle = (void*)unchecked((int)0xFFFFFFFF);
        } //End of: CloseDevice

        private string m_DeviceInterfacePath;
        private unsafe void* DeviceInterfaceHandle;
        private unsafe _OVERLAPPED* ReadIo;
        private Thread ReaderThread;
        /// <summary>
        /// volatile makes a stop request set on one thread visible to the reader thread without
        /// caching.
        /// </summary>
        private volatile bool StopThread;
    }
}
