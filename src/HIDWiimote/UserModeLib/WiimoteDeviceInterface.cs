using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace HIDWiimote.UserModeLib
{
    partial class WiimoteDeviceInterface : IWiimoteDeviceInterface
    {
        /// <summary>
        /// (void*)-1 is the class's invalid-handle marker, INVALID_HANDLE_VALUE, and
        /// Disconnect and CloseDevice reset the handle to the same value.
        /// </summary>
        public unsafe WiimoteDeviceInterface(string DeviceInterfacePath)
        {
            //Initialize members
            DeviceInterfaceHandle = (void*)-1;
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
        protected virtual void raise_DeviceRemoved(object sender, System.EventArgs e)
        {
            // Handlers are copied to a local first so one unsubscribing on another thread between
            // the null check and the call cannot cause a null invoke.
            EventHandler Handlers = DeviceRemoved;
            if (Handlers != null)
            {
                // Disconnect raises this with null EventArgs, so handlers must not use e.
                Handlers(sender, e);
            }
        }

        /// <summary>
        /// Occurs when a device status report is requested or received by the driver
        /// </summary>
        public virtual event EventHandler<Status> StatusUpdate;
        protected virtual void raise_StatusUpdate(object sender, Status e)
        {
            EventHandler<Status> Handlers = StatusUpdate;
            if (Handlers != null)
            {
                Handlers(sender, e);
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
            this.DeviceInterfaceHandle = (void*)-1;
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
            this.DeviceInterfaceHandle = (void*)-1;
        } //End of: CloseDevice

        /// <summary>
        /// Opens the device interface for overlapped reading; false when it cannot be opened.
        /// </summary>
        internal unsafe bool OpenDevice()
        {
            //Open the device interface: GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, OPEN_EXISTING, FILE_FLAG_OVERLAPPED
            fixed (char* Path = m_DeviceInterfacePath)
            {
                DeviceInterfaceHandle = Module1.CreateFileW(Path, 0xC0000000u, 3u, null, 3u, 0x40000000u, null);
            }
            if (DeviceInterfaceHandle == (void*)-1)
                return false;
            //A zeroed OVERLAPPED for the reader
            ReadIo = (_OVERLAPPED*)Module1.@new(32ul);
            return true;
        } //End of: OpenDevice

        /// <summary>
        /// Starts the thread that reads the status reports of the device
        /// </summary>
        internal void StartContinousReader()
        {
            ReaderThread = new Thread(ContinousReaderBody);
            //Set the Name of the reader thread for debugging
            ReaderThread.Name = "Continous Reader Thread";
            StopThread = false;
            ReaderThread.Start();
        }

        /// <summary>
        /// Stops the reader thread, cancelling its pending read, and blocks until it exits
        /// </summary>
        private unsafe void StopContinousReader()
        {
            if (ReaderThread != null)
            {
                StopThread = true;
                //The reader may start a new read after a cancel, so cancel until it has ended
                do
                {
                    Module1.CancelIoEx(DeviceInterfaceHandle, ReadIo);
                } while (!ReaderThread.Join(10));
                ReaderThread = null;
            }
        }

        private unsafe void ContinousReaderBody()
        {
            byte* Report = stackalloc byte[7];
            uint BytesRead;

            while (!StopThread)
            {
                //Read one status report, 7 bytes; ERROR_IO_PENDING is no failure
                if ((Module1.ReadFile(DeviceInterfaceHandle, Report, 7u, null, ReadIo) == 0 && Marshal.GetLastPInvokeError() != 997)
                    || Module1.GetOverlappedResult(DeviceInterfaceHandle, ReadIo, &BytesRead, 1) == 0)
                {
                    //A read failing while no stop was asked for means the device is gone
                    if (!StopThread)
                    {
                        CloseDevice();
                        raise_DeviceRemoved(this, null);
                    }
                    break;
                }
                //LED flags byte and battery level byte of the report
                raise_StatusUpdate(this, new Status(Report[3], Report[6]));
            }
            //No read is pending any more: free the reader's OVERLAPPED
            _OVERLAPPED* Io = ReadIo;
            ReadIo = null;
            Module1.delete(Io, 32ul);
        }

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
