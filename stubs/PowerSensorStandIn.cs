// Stand-in for one USB power sensor (a device), for the example and the tests only.
// It sits on a pseudo-terminal whose path (/dev/pts/N) is its serial port, plugs that port into
// the WMI stand-in as a Win32_SerialPort, and answers each command line with one line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

public sealed class PowerSensorStandIn : IDisposable
{
    [DllImport("libc")] private static extern int openpty(out int master, out int slave, IntPtr name, IntPtr termios, IntPtr winsize);
    [DllImport("libc")] private static extern IntPtr ptsname(int fd);
    [DllImport("libc")] private static extern int tcgetattr(int fd, byte[] termios);
    [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
    [DllImport("libc")] private static extern int tcsetattr(int fd, int actions, byte[] termios);
    [DllImport("libc")] private static extern int tcflush(int fd, int queue);
    [DllImport("libc")] private static extern int open(string path, int flags);
    [DllImport("libc")] private static extern int close(int fd);
    [DllImport("libc")] private static extern nint read(int fd, byte[] buffer, nint count);
    [DllImport("libc")] private static extern nint write(int fd, byte[] buffer, nint count);
    [DllImport("libc")] private static extern int poll(ref PollFd fd, ulong count, int timeoutMs);

    [StructLayout(LayoutKind.Sequential)]
    private struct PollFd { public int Fd; public short Events; public short Revents; }

    private const int O_RDWR = 2, O_NOCTTY = 0x100, TCSANOW = 0, TCIFLUSH = 0, POLLIN = 1;

    private readonly int master;
    private readonly double temperature;
    private readonly double[] readings;
    private readonly ManagementObject wmiPort;
    private readonly Thread server;
    private int nextReading;
    private string frequency = "0";
    private volatile bool disposed;

    public string PortName { get; }
    public string Model { get; }
    public string SerialNumber { get; }
    // A silent stand-in answers nothing, as a device on a sensor's USB ids that does not reply.
    public bool Silent { get; set; }

    public PowerSensorStandIn(string usbIds, string model, string serialNumber, double temperature, params double[] readings)
    {
        Model = model;
        SerialNumber = serialNumber;
        this.temperature = temperature;
        this.readings = readings;
        if (openpty(out master, out int slave, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) != 0)
            throw new InvalidOperationException("openpty failed");
        PortName = Marshal.PtrToStringAnsi(ptsname(master));
        var termios = new byte[256];
        tcgetattr(slave, termios);
        cfmakeraw(termios);
        tcsetattr(slave, TCSANOW, termios);
        close(slave);
        server = new Thread(Serve) { IsBackground = true };
        server.Start();
        wmiPort = ManagementClass.PlugIn("Win32_SerialPort", new Dictionary<string, object>
        {
            ["PNPDeviceID"] = $@"USB\{usbIds}\{serialNumber}",
            ["DeviceID"] = PortName,
        });
    }

    private void Serve()
    {
        var buffer = new byte[256];
        var line = new StringBuilder();
        bool portOpen = false;
        while (!disposed)
        {
            var fd = new PollFd { Fd = master, Events = POLLIN };
            if (poll(ref fd, 1, 100) <= 0)
                continue;
            nint count = read(master, buffer, buffer.Length);
            if (count <= 0)
            {
                // No one has the port open. As on a USB port, what was sent and not read is gone.
                if (portOpen)
                {
                    int port = open(PortName, O_RDWR | O_NOCTTY);
                    tcflush(port, TCIFLUSH);
                    close(port);
                    portOpen = false;
                    line.Clear();
                }
                Thread.Sleep(5);
                continue;
            }
            portOpen = true;
            foreach (char c in Encoding.ASCII.GetString(buffer, 0, (int)count))
            {
                if (c != '\n')
                {
                    line.Append(c);
                    continue;
                }
                string reply = Answer(line.ToString().Trim());
                line.Clear();
                if (reply != null && !Silent)
                {
                    byte[] bytes = Encoding.ASCII.GetBytes(reply + "\n");
                    write(master, bytes, bytes.Length);
                }
            }
        }
    }

    private string Answer(string command)
    {
        string[] words = command.Split(' ', 2);
        switch (words[0])
        {
            case "IDN?": return $"StandIn,{Model},{SerialNumber},1.0";
            case "PWR?": return readings[nextReading++ % readings.Length].ToString(CultureInfo.InvariantCulture);
            case "TMP?": return temperature.ToString(CultureInfo.InvariantCulture);
            case "FREQ": frequency = words[1]; return "OK";
            case "FREQ?": return frequency;
            case "START": return Model == "MA24106A" || Model == "NI USB-5680" ? null : "OK";
            case "STOP":
            case "ZERO": return "OK";
            default: return null;
        }
    }

    public void Dispose()
    {
        ManagementClass.PullOut(wmiPort);
        disposed = true;
        server.Join();
        close(master);
    }
}
