/*
 * Keeps every handed-out device in a list and numbers it in the order found, then subscribes to
 * that device's reports and removal. After Enter, the discoverer is disposed and each device still
 * in the list is disconnected.
 */
using System;
using System.Collections.Generic;
using HIDWiimote.UserModeLib;

// Prints each Wii Remote found, its status reports and its removal, until Enter is pressed.
var Devices = new List<IWiimoteDeviceInterface>();
int FoundCount = 0;
var Discoverer = new WiimoteDeviceInterfaceDiscoverer();
Discoverer.NewWiimoteDeviceInterfaceFound += (sender, Device) =>
{
    int Number;
    lock (Devices)
    {
        Devices.Add(Device);
        // The counter shares the list's lock, so numbers follow hand-out order, and a device
        // handed out again gets a new number.
        Number = ++FoundCount;
    }
    Console.WriteLine($"Wii Remote {Number} found");
    Device.StatusUpdate += (s, NewStatus) =>
    {
        var Lit = new List<int>();
        // For example, LEDState {true, true, false, false} prints "1, 2".
        for (int LED = 0; LED < NewStatus.LEDState.Length; LED++)
            if (NewStatus.LEDState[LED])
                Lit.Add(LED + 1);
        string LEDs = Lit.Count == 0 ? "none" : string.Join(", ", Lit);
        Console.WriteLine($"Wii Remote {Number}: LEDs lit: {LEDs}; battery level {NewStatus.BatteryLevel}");
    };
    Device.DeviceRemoved += (s, e) =>
    {
        lock (Devices)
            Devices.Remove(Device);
        Console.WriteLine($"Wii Remote {Number} went away");
    };
};

Discoverer.Start();
Console.WriteLine("Searching for Wii Remotes; press Enter to stop.");
Console.ReadLine();
Discoverer.Dispose();
IWiimoteDeviceInterface[] Held;
lock (Devices)
    Held = Devices.ToArray();
foreach (IWiimoteDeviceInterface Device in Held)
    Device.Disconnect();
