/*
 * Each test runs on a fresh instance. The constructor points the discoverer at a new empty folder
 * and queues every device it hands out. Tests create files and take devices from the queue.
 * Dispose stops discovery, disconnects every device ever handed out and deletes the folder. Waits
 * for a device, report or removal are bounded by Timeout, while checks that nothing new appears
 * first sleep through several passes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using HIDWiimote.UserModeLib;
using Xunit;

namespace HIDWiimote.UserModeLib.Tests
{
    /// <summary>
    /// Every device test is in this one class, so that no two run at once over the one variable
    /// DEVICE_INTERFACES_DIR that the setupapi stand-in reads. Each gets a folder of its own, where
    /// a file is a Wii Remote: appending 7 bytes sends a status report, deleting it removes it.
    /// </summary>
    public class DeviceTests : IDisposable
    {
        /// <summary>
        /// The libc call changes the native process environment, which the device search reads; on
        /// Unix, Environment.SetEnvironmentVariable changes only the runtime's own copy.
        /// </summary>
        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);
        // Four searching passes of a quarter second each.
        private const int SeveralPasses = 1000;

        private readonly string Folder;
        private readonly WiimoteDeviceInterfaceDiscoverer Discoverer = new WiimoteDeviceInterfaceDiscoverer();
        private readonly BlockingCollection<IWiimoteDeviceInterface> Found = new BlockingCollection<IWiimoteDeviceInterface>();
        /// <summary>
        /// Tests drain Found, but this list keeps every device handed out, so Dispose can
        /// disconnect all of them.
        /// </summary>
        private readonly List<IWiimoteDeviceInterface> HandedOut = new List<IWiimoteDeviceInterface>();

        public DeviceTests()
        {
            Folder = Directory.CreateTempSubdirectory("wiimotes").FullName;
            setenv("DEVICE_INTERFACES_DIR", Folder, 1);
            Discoverer.NewWiimoteDeviceInterfaceFound += (sender, Device) =>
            {
                lock (HandedOut)
                    HandedOut.Add(Device);
                Found.Add(Device);
            };
        }

        public void Dispose()
        {
            Discoverer.Dispose();
            foreach (IWiimoteDeviceInterface Device in HandedOut)
                Device.Disconnect();
            Directory.Delete(Folder, true);
        }

        private string AddDevice(string Name)
        {
            string DevicePath = Path.Combine(Folder, Name);
            // An empty file is a device with no reports yet.
            File.WriteAllBytes(DevicePath, Array.Empty<byte>());
            return DevicePath;
        }

        private IWiimoteDeviceInterface NextFound()
        {
            // Fails the test after Timeout instead of blocking, and devices come out in the order
            // they were handed out.
            Assert.True(Found.TryTake(out IWiimoteDeviceInterface Device, Timeout), "no device handed out");
            return Device;
        }

        [Fact]
        public void EachDeviceIsHandedOutOnceUntilStopAndAgainAfterStart()
        {
            AddDevice("remote1");
            AddDevice("remote2");
            Discoverer.Start();
            NextFound();
            NextFound();
            // Sleeping through several passes lets any repeat hand-out of remote1 or remote2 show
            // up in Found.
            Thread.Sleep(SeveralPasses);
            Assert.Empty(Found);

            AddDevice("remote3");
            NextFound();

            Stopwatch Watch = Stopwatch.StartNew();
            Discoverer.Stop();
            // Stop must not wait out a searching pass; it has to return within one 250 ms
            // interval.
            Assert.True(Watch.ElapsedMilliseconds < 250, "Stop took longer than one pass interval");
            AddDevice("remote4");
            Thread.Sleep(SeveralPasses);
            Assert.Empty(Found);

            Discoverer.Start();
            NextFound();
        }

        [Fact]
        public void SubfolderIsNeverHandedOut()
        {
            // Only files count as devices, so the folder is skipped and remote1 is the single
            // hand-out.
            Directory.CreateDirectory(Path.Combine(Folder, "folder"));
            AddDevice("remote1");
            Discoverer.Start();
            NextFound();
            Thread.Sleep(SeveralPasses);
            Assert.Empty(Found);
        }

        [Fact]
        public void StatusReportsGiveLEDsFromTheHighNibbleAndTheBatteryLevel()
        {
            string Remote = AddDevice("remote1");
            Discoverer.Start();
            var Statuses = new BlockingCollection<Status>();
            NextFound().StatusUpdate += (sender, NewStatus) => Statuses.Add(NewStatus);

            // Two reports in one write: each read takes exactly one 7-byte report.
            File.AppendAllBytes(Remote, new byte[] { 0x20, 0, 0, 0x3F, 0, 0, 0x64, 0x20, 0, 0, 0xC0, 0, 0, 0x10 });
            Assert.True(Statuses.TryTake(out Status First, Timeout));
            // In the first report, byte 3 is 0x3F, whose high nibble 0x3 sets bits 0 and 1, so
            // LEDs 1 and 2 are lit and the low nibble F is ignored; byte 6, 0x64, is battery level
            // 100.
            Assert.Equal(new[] { true, true, false, false }, First.LEDState);
            Assert.Equal(0x64, First.BatteryLevel);
            Assert.True(Statuses.TryTake(out Status Second, Timeout));
            // In the second report, 0xC0 has high nibble 0xC, which sets bits 2 and 3, so LEDs 3
            // and 4 are lit; the battery level is 0x10.
            Assert.Equal(new[] { false, false, true, true }, Second.LEDState);
            Assert.Equal(0x10, Second.BatteryLevel);
            Assert.Equal(Extension.None, Second.Extension);
        }

        [Fact]
        public void DeletedDeviceIsRemovedAndHandedOutAgainWhenItComesBack()
        {
            string Remote = AddDevice("remote1");
            Discoverer.Start();
            var Removed = new ManualResetEventSlim();
            NextFound().DeviceRemoved += (sender, e) => Removed.Set();

            File.Delete(Remote);
            // Deleting the file ends the device, which must raise DeviceRemoved within Timeout.
            Assert.True(Removed.Wait(Timeout), "DeviceRemoved not raised");
            // A new file with the same name is handed out again as a device.
            AddDevice("remote1");
            NextFound();
        }

        [Fact]
        public void DisconnectEndsThePendingReadAndRaisesDeviceRemoved()
        {
            string Remote = AddDevice("remote1");
            Discoverer.Start();
            IWiimoteDeviceInterface Device = NextFound();
            var Statuses = new BlockingCollection<Status>();
            var Removed = new ManualResetEventSlim();
            Device.StatusUpdate += (sender, NewStatus) => Statuses.Add(NewStatus);
            Device.DeviceRemoved += (sender, e) => Removed.Set();

            // Once the first report is in, the reader goes straight on to wait for the next one.
            File.AppendAllBytes(Remote, new byte[] { 0x20, 0, 0, 0x10, 0, 0, 0x64 });
            Assert.True(Statuses.TryTake(out _, Timeout));
            // Disconnect runs on its own thread, so if it blocks on the pending read, Join fails
            // after Timeout instead of hanging the test.
            var Disconnecting = new Thread(Device.Disconnect);
            Disconnecting.Start();
            Assert.True(Disconnecting.Join(Timeout), "Disconnect did not return");
            // This is checked right after Join, so DeviceRemoved has to be raised before
            // Disconnect returns.
            Assert.True(Removed.IsSet);
        }
    }
}
