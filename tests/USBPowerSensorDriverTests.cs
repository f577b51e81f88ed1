using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using USBPowerSensorLibrary;
using Xunit;

// The WMI stand-in is shared by the whole run, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class USBPowerSensorDriverTests
{
    private const string MA24108A_IDS = "VID_0B5B&PID_FFC9";
    private const string MA24106A_IDS = "VID_3923&PID_FFC0";

    // Connects a driver set to the model to a sensor stand-in and returns what the command gives.
    private static string Ask(string model, Func<USBPowerSensorDriver, string> command, params double[] readings)
    {
        // Serial 5500001 and temperature 36.5 reappear in the IDN and temperature expectations.
        // MA24106A gets its own USB ids; every other model uses the MA24108A ids.
        using var sensor = new PowerSensorStandIn(model == "MA24106A" ? MA24106A_IDS : MA24108A_IDS, model, "5500001", 36.5, readings);
        var driver = new USBPowerSensorDriver { USBPS_ModelNumber = model };
        Assert.True(driver.USBPS_Connect(sensor.PortName));
        try { return command(driver); }
        finally { driver.USBPS_Disconnect(); }
    }

    // Runs the call in a culture that writes 2.4 as "2,4".
    private static T InGerman<T>(Func<T> call)
    {
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try { return call(); }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    // Runs the call on its own thread, so that a call that never returns fails the test.
    private static T Within<T>(int seconds, Func<T> call)
    {
        // If the wait times out, the assertion fails, but the task keeps running on a pool thread.
        var task = Task.Run(call);
        Assert.True(task.Wait(TimeSpan.FromSeconds(seconds)), "the call did not return");
        return task.Result;
    }

    /// <summary>
    /// Not inlining keeps the new driver unreferenced once this returns, so the collection in the
    /// test can finalize it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void DropADriver() => new USBPowerSensorDriver();

    /// <summary>
    /// The unknown model is expected to fall back to the 10 to 6000 MHz range.
    /// </summary>
    [Theory]
    [InlineData("MA24106A", 50, 6000)]
    [InlineData("NI USB-5680", 50, 6000)]
    [InlineData("MA24108A", 10, 6000)]
    [InlineData("MA24126A", 10, 26000)]
    [InlineData("UNKNOWN", 10, 6000)]
    public void FrequencyRangeFollowsTheModel(string model, double min, double max)
    {
        var driver = new USBPowerSensorDriver { USBPS_ModelNumber = model };
        Assert.Equal(min, driver.USBPS_MinFrequency_MHz);
        Assert.Equal(max, driver.USBPS_MaxFrequency_MHz);
    }

    [Fact]
    public void ConnectsOnceUntilDisconnected()
    {
        using var sensor = new PowerSensorStandIn(MA24108A_IDS, "MA24108A", "5500002", 25, -10);
        var driver = new USBPowerSensorDriver();
        // A path that does not exist gives false, and a second connect while already connected
        // also gives false.
        Assert.False(driver.USBPS_Connect("/dev/no-such-port"));
        Assert.True(driver.USBPS_Connect(sensor.PortName));
        Assert.False(driver.USBPS_Connect(sensor.PortName));
        Assert.True(driver.USBPS_Disconnect());
    }

    [Fact]
    public void RefreshReportsEachSensorOnceEvenAfterAnotherDriverIsCollected()
    {
        using var silent = new PowerSensorStandIn(MA24108A_IDS, "MA24108A", "5500007", 25, -10) { Silent = true };
        using var ma24108a = new PowerSensorStandIn(MA24108A_IDS, "MA24108A", "5500003", 25, -10);
        using var ma24106a = new PowerSensorStandIn(MA24106A_IDS, "MA24106A", "5500004", 25, -10);
        using var other = new PowerSensorStandIn("VID_1234&PID_0001", "MA24108A", "5500005", 25, -10);
        var reports = new List<string>();
        var driver = new USBPowerSensorDriver();
        driver.UpdateSensorListEvent += (model, serial, port) => reports.Add($"{model} {serial} {port}");
        // A driver is dropped and finalized while this one is subscribed; this one must still
        // report afterwards.
        DropADriver();
        GC.Collect();
        GC.WaitForPendingFinalizers();

        // Disable is called on a driver that never enabled detection.
        new USBPowerSensorDriver().USBPS_DisableSensorAutoDetection();

        Within(20, () => { driver.RefreshSensorList(); return reports.Count; });
        Assert.Equal(2, reports.Count);
        // A second refresh with detection on must not report the same two sensors again;
        // Assert.Single below checks each one once.
        driver.USBPS_EnableSensorAutoDetection();
        driver.RefreshSensorList();
        driver.USBPS_DisableSensorAutoDetection();

        Assert.Single(reports, $"MA24108A 5500003 {ma24108a.PortName}");
        Assert.Single(reports, $"MA24106A 5500004 {ma24106a.PortName}");
        Assert.DoesNotContain(reports, r => r.Contains("5500005") || r.Contains("5500007"));
    }

    [Fact]
    public void SensorPluggedInAfterEnablingIsReportedWithoutRefresh()
    {
        var reported = new ManualResetEventSlim();
        string reportedPort = null;
        var driver = new USBPowerSensorDriver();
        driver.UpdateSensorListEvent += (model, serial, port) =>
        {
            if (serial == "5500006") { reportedPort = port; reported.Set(); }
        };
        driver.USBPS_EnableSensorAutoDetection();
        using var sensor = new PowerSensorStandIn(MA24108A_IDS, "MA24108A", "5500006", 25, -10);
        bool seen = reported.Wait(TimeSpan.FromSeconds(10));
        Thread.Sleep(500); // the handler starts the watcher again after reporting; let it, then stop it
        driver.USBPS_DisableSensorAutoDetection();

        Assert.True(seen);
        Assert.Equal(sensor.PortName, reportedPort);
    }

    [Fact]
    public void StartAndStopGiveTheSensorsReplies()
    {
        Assert.Equal("NOREPLY_OK NOREPLY_OK", Within(5, () => Ask("MA24106A", d => $"{d.USBPS_SendStart(true)} {d.USBPS_SendStart()}")));
        Assert.Equal("OK OK OK", Ask("MA24108A", d => $"{d.USBPS_SendStart()} {d.USBPS_SendStart(true)} {d.USBPS_SendStop()}"));
    }

    [Fact]
    public void IdentificationGivesTheSensorsReply() =>
        Assert.Equal("StandIn,MA24108A,5500001,1.0", Ask("MA24108A", d => d.USBPS_RequestIDN()));

    [Fact]
    public void PowerGivesEachReadingInTurn() =>
        Assert.Equal("-10.5 -20", Ask("MA24108A", d => $"{d.USBPS_GetPower()} {d.USBPS_GetPower()}", -10.5, -20));

    [Fact]
    public void AveragedPowerAveragesMilliwattsWithinRange()
    {
        Assert.Equal(-13.048, InGerman(() => double.Parse(Ask("MA24108A", d => d.USBPS_GetAvgdPower(2), -10.5, -20))), 3);
        // Counts of 0 and 257, just outside the accepted range, give this message without any
        // connection.
        Assert.Equal("Averages out of Range.", new USBPowerSensorDriver().USBPS_GetAvgdPower(0));
        Assert.Equal("Averages out of Range.", new USBPowerSensorDriver().USBPS_GetAvgdPower(257));
    }

    [Fact]
    public void TemperatureGivesTheSensorsReading() =>
        Assert.Equal("36.5", Ask("MA24108A", d => d.USBPS_GetTemperature()));

    [Fact]
    public void FrequencySetIsReadBack() =>
        Assert.Equal("OK 2.4", InGerman(() => Ask("MA24126A", d => $"{d.USBPS_SetFrequency(2.4)} {d.USBPS_GetFrequency()}")));

    [Fact]
    public void ZeroGivesTheSensorsReply() =>
        Assert.Equal("OK", Ask("MA24108A", d => d.USBPS_ZeroSensor()));
}
