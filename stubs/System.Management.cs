// Stand-in for the Windows WMI service (System.Management), which exists only on Windows.
// It keeps WMI instances (such as Win32_SerialPort) in memory: a device stand-in plugs its
// port in with ManagementClass.PlugIn and pulls it out with ManagementClass.PullOut.
// Only the types and members that the driver calls are here.
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;

namespace System.Management
{
    public class EnumerationOptions
    {
        public bool ReturnImmediately { get; set; }
        public bool Rewindable { get; set; }
        public TimeSpan Timeout { get; set; }
        public bool EnumerateDeep { get; set; }
    }

    public class ManagementObject
    {
        internal readonly string ClassName;
        private readonly IDictionary<string, object> properties;

        internal ManagementObject(string className, IDictionary<string, object> properties)
        {
            ClassName = className;
            this.properties = properties;
        }

        public object this[string propertyName] =>
            properties.TryGetValue(propertyName, out object value) ? value : null;
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects) { this.objects = objects; }

        public IEnumerator GetEnumerator() => objects.GetEnumerator();
    }

    public class ManagementClass
    {
        private static readonly List<ManagementObject> instances = new List<ManagementObject>();
        private readonly string path;

        public ManagementClass(string path) { this.path = path; }

        public ManagementObjectCollection GetInstances() => new ManagementObjectCollection(InstancesOf(path));

        // The stand-in's own plumbing: a device stand-in plugs an instance in and pulls it out.
        public static ManagementObject PlugIn(string className, IDictionary<string, object> properties)
        {
            var instance = new ManagementObject(className, properties);
            lock (instances) instances.Add(instance);
            return instance;
        }

        public static void PullOut(ManagementObject instance)
        {
            lock (instances) instances.Remove(instance);
        }

        internal static List<ManagementObject> InstancesOf(string className)
        {
            lock (instances) return instances.FindAll(i => i.ClassName == className);
        }
    }

    public class WqlEventQuery
    {
        internal readonly string QueryString;

        public WqlEventQuery(string queryOrEventClassName) { QueryString = queryOrEventClassName; }
    }

    public class EventArrivedEventArgs : EventArgs
    {
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    // Watches for instance creation: "... WITHIN n WHERE TargetInstance ISA 'Class'".
    // Every n seconds it raises EventArrived, on a thread of its own, for each instance of the
    // class added since it was started or last looked.
    public class ManagementEventWatcher
    {
        private readonly string className;
        private readonly int intervalMs;
        private readonly object runLock = new object();
        private object currentRun;

        public event EventArrivedEventHandler EventArrived;

        public ManagementEventWatcher(WqlEventQuery query)
        {
            className = Regex.Match(query.QueryString, @"ISA\s+'(\w+)'").Groups[1].Value;
            Match within = Regex.Match(query.QueryString, @"WITHIN\s+(\d+)");
            intervalMs = within.Success ? int.Parse(within.Groups[1].Value) * 1000 : 1000;
        }

        public void Start()
        {
            var run = new object();
            var seen = new HashSet<ManagementObject>(ManagementClass.InstancesOf(className));
            lock (runLock) currentRun = run;
            new Thread(() => Watch(run, seen)) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            lock (runLock) currentRun = null;
        }

        private bool IsCurrent(object run)
        {
            lock (runLock) return currentRun == run;
        }

        private void Watch(object run, HashSet<ManagementObject> seen)
        {
            while (IsCurrent(run))
            {
                Thread.Sleep(intervalMs);
                foreach (ManagementObject instance in ManagementClass.InstancesOf(className))
                {
                    // A handler may stop (and start again); this run then raises nothing more.
                    if (seen.Add(instance) && IsCurrent(run))
                        EventArrived?.Invoke(this, new EventArrivedEventArgs());
                }
            }
        }
    }
}
