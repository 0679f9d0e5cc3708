using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace HIDWiimote.UserModeLib
{
    /// <summary>
    /// Managed class that detects when Wii Remote device become available to the system
    /// </summary>
    public partial class WiimoteDeviceInterfaceDiscoverer : IDisposable
    {
        /// <summary>
        /// Creates the discoverer; Start begins the search
        /// </summary>
        public unsafe WiimoteDeviceInterfaceDiscoverer()
        {
            //Initialize members
            ActiveInterfacesPaths = new List<string>();
            NativeEnumerator = (WiimoteDeviceInterfaceEnumerator*)Module1.@new(24ul);
            SearchingThread = null;
            StopThread = false;
        }

        /// <summary>
        /// Called when the unamanged library detects a new Wii Remote interface
        /// </summary>
        public event EventHandler<IWiimoteDeviceInterface> NewWiimoteDeviceInterfaceFound;

        /// <summary>
        /// The same local-copy pattern as the device events, so a concurrent unsubscribe cannot
        /// cause a null invoke.
        /// </summary>
        protected void raise_NewWiimoteDeviceInterfaceFound(object sender, IWiimoteDeviceInterface e)
        {
            EventHandler<IWiimoteDeviceInterface> Handlers = NewWiimoteDeviceInterfaceFound;
            if (Handlers != null)
            {
                Handlers(sender, e);
            }
        }

        /// <summary>
        /// Stop runs first so the searching thread has been joined before the native enumerator is
        /// deleted; in the opposite order the enumerator would be freed while that thread could
        /// still be running.
        /// </summary>
        private unsafe void DisposerHelper()
        {
            //Stop the searching thread if it is running
            Stop();
            //Dispose the native enumerator 
            if (NativeEnumerator != null)
            {
                Module1.rk((std.NativeDeviceList*)NativeEnumerator);
                Module1.delete(NativeEnumerator, 24ul);
                // Clearing the pointer makes a second Dispose skip this block instead of deleting
                // twice.
                NativeEnumerator = null;
            }
        }


        /// <summary>
        /// Start searching for Wii Remote Device Interfaces on another thread
        /// </summary>
        public void Start()
        {
            //Check if we have already created the searching thread
            if (SearchingThread == null)
            {
                // While a thread exists this does nothing, so repeated calls start only one
                // thread; after Stop clears SearchingThread, Start can run again.
                SearchingThread = new Thread(SearchingThreadBody);
                //Set the Name of the searching thread for debugging, this name is visible in the output window of Visual Studio
                SearchingThread.Name = "Searching Thread";
                //Start the searching thread.
                StopThread = false;
                // The flag is cleared before the thread starts so a stop left over from an earlier
                // Stop does not end the new thread at once.
                SearchingThread.Start();
                //Keep this instance "alive" even if the local reference goes out of scope
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Stops the searchign thread from running and block until the that thread exits
        /// </summary>
        public void Stop()
        {
            if (SearchingThread != null)
            {
                // Join blocks until the thread body sees the flag; called from the searching
                // thread itself, it would never return.
                StopThread = true;
                SearchingThread.Join();
                SearchingThread = null;
            }
        }

        /// <summary>
        /// Lists the present device interfaces pass after pass and hands out each one not yet active
        /// </summary>
        private unsafe void SearchingThreadBody()
        {
            while (!StopThread)
            {
                Module1.WiimoteDeviceInterfaceEnumerator_Fill(NativeEnumerator);
                std.NativeDeviceList* Devices = (std.NativeDeviceList*)NativeEnumerator;
                for (char** Path = Devices->_Myfirst; Path < Devices->_Mylast; Path++)
                {
                    string DeviceInterfacePath = new string(*Path);
                    bool Active;

                    //Skip devices that are already active
                    Monitor.Enter(ActiveInterfacesPaths);
                    Active = ActiveInterfacesPaths.Contains(DeviceInterfacePath);
                    Monitor.Exit(ActiveInterfacesPaths);
                    if (Active)
                        continue;

                    WiimoteDeviceInterface NewDevice = new WiimoteDeviceInterface(DeviceInterfacePath);
                    //A device that cannot be opened is tried again on the next pass
                    if (!NewDevice.OpenDevice())
                        continue;

                    //Mark the device as active
                    Monitor.Enter(ActiveInterfacesPaths);
                    ActiveInterfacesPaths.Add(DeviceInterfacePath);
                    Monitor.Exit(ActiveInterfacesPaths);
                    NewDevice.DeviceRemoved += OnWiimoteDeviceInterfaceRemoved;
                    raise_NewWiimoteDeviceInterfaceFound(this, NewDevice);
                    //Start reading only now, so a handler that subscribed StatusUpdate gets the first report
                    NewDevice.StartContinousReader();
                }

                //Wait a quarter of a second before the next pass, ending early once StopThread is set
                for (int Waited = 0; Waited < 250 && !StopThread; Waited += 10)
                {
                    Thread.Sleep(10);
                }
            }
        }

        private void OnWiimoteDeviceInterfaceRemoved(object sender, System.EventArgs e)
        {
            // The sender must be a WiimoteDeviceInterface or the cast throws; removing a path that
            // is not listed changes nothing.
            WiimoteDeviceInterface DisconnectedDevice = (WiimoteDeviceInterface)sender;

            //Lock or adding and removing devices
            Monitor.Enter(ActiveInterfacesPaths);
            //Mark the device as not being active any more.
            ActiveInterfacesPaths.Remove(DisconnectedDevice.DeviceInterfacePath);
            //Unlock device tracking list
            Monitor.Exit(ActiveInterfacesPaths);
        }

        /// <summary>
        /// With disposing false nothing is released, including the native enumerator.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                //Free Managed Objects
                DisposerHelper();
            }
        }

        #region " IDisposable Support "
        public void Dispose()
        {
            Dispose(true);
            // SuppressFinalize is called only after the cleanup, so if the cleanup throws,
            // finalization is still requested.
            GC.SuppressFinalize(this);
        }
        #endregion

        private unsafe WiimoteDeviceInterfaceEnumerator* NativeEnumerator;
        /// <summary>
        /// The list is also its own lock object, so it must not be replaced while handlers may
        /// still lock it.
        /// </summary>
        private List<string> ActiveInterfacesPaths;
        private Thread SearchingThread;
        /// <summary>
        /// volatile so the searching thread sees a stop request made on the thread calling Stop.
        /// </summary>
        private volatile bool StopThread;
    }
}
