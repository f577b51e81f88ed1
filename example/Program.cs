// The library's example: plugs in power sensor stand-ins, lets the driver find them,
// then talks to each sensor found.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using USBPowerSensorLibrary;

// Reports come from RefreshSensorList on this thread and, once auto-detection is on, may come from
// another thread. The blocking collection lets the loop below wait for them with a timeout.
var found = new BlockingCollection<(string Model, string Serial, string Port)>();

using var first = new PowerSensorStandIn("VID_0B5B&PID_FFC9", "MA24108A", "1130001", 27.5, -10.2, -10.4, -10.1, -10.3);
using var second = new PowerSensorStandIn("VID_3923&PID_FFC0", "MA24106A", "1130002", 31.0, -20.5, -19.5, -20.0, -21.0);

var finder = new USBPowerSensorDriver();
finder.UpdateSensorListEvent += (model, serial, port) =>
{
    Console.WriteLine($"Found {model}, serial number {serial}, on {port}");
    found.Add((model, serial, port));
};
// Auto-detection is enabled before the third sensor is plugged in, so that sensor should be
// reported without another refresh.
finder.USBPS_EnableSensorAutoDetection();
finder.RefreshSensorList();

Console.WriteLine("Plugging in a third sensor...");
using var third = new PowerSensorStandIn("VID_0B5B&PID_FFC9", "MA24126A", "1130003", 25.0, -3.0, -3.5);

var sensors = new List<(string Model, string Serial, string Port)>();
// Each wait lasts up to 15 s. The loop ends after three reports or at the first wait that runs
// out, so a missing third report costs 15 s and leaves two sensors.
while (sensors.Count < 3 && found.TryTake(out var reported, TimeSpan.FromSeconds(15)))
    sensors.Add(reported);

bool zeroed = false;
foreach (var sensor in sensors)
{
    // A fresh driver is made for each sensor. The model is set before the frequency range is read
    // because the range follows the model; for example, MA24126A gives 10 to 26000 MHz.
    var driver = new USBPowerSensorDriver { USBPS_ModelNumber = sensor.Model, USBPS_SerialNumber = sensor.Serial };
    Console.WriteLine($"\n{sensor.Model} {sensor.Serial}: {driver.USBPS_MinFrequency_MHz} to {driver.USBPS_MaxFrequency_MHz} MHz");
    if (!driver.USBPS_Connect(sensor.Port))
    {
        Console.WriteLine($"Could not connect to {sensor.Port}");
        continue;
    }
    Console.WriteLine($"START: {driver.USBPS_SendStart(true)}");
    Console.WriteLine($"IDN: {driver.USBPS_RequestIDN()}");
    Console.WriteLine($"FREQ 2.4: {driver.USBPS_SetFrequency(2.4)}");
    Console.WriteLine($"FREQ?: {driver.USBPS_GetFrequency()}");
    Console.WriteLine($"Power: {driver.USBPS_GetPower()} dBm");
    Console.WriteLine($"Averaged power (4): {driver.USBPS_GetAvgdPower(4)} dBm");
    Console.WriteLine($"Temperature: {driver.USBPS_GetTemperature()} deg C");
    // Zeroing takes about 20 s, so it is done on the first connected sensor only.
    if (!zeroed)
    {
        Console.WriteLine("Zeroing (20 s)...");
        Console.WriteLine($"ZERO: {driver.USBPS_ZeroSensor()}");
        zeroed = true;
    }
    Console.WriteLine($"STOP: {driver.USBPS_SendStop()}");
    Console.WriteLine($"Disconnected: {driver.USBPS_Disconnect()}");
}

finder.USBPS_DisableSensorAutoDetection();
