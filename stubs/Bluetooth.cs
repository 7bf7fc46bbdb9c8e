// Stand-in for the Windows Bluetooth LE stack and the modules in range of its radio: the real API runs
// only on Windows with a Bluetooth adapter. A caller puts peripherals in range; while a watcher runs,
// each of them advertises every 100 ms.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Foundation;

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothAddressType
    {
        Public
    }

    public class BluetoothLEDevice : IDisposable
    {
        /// <summary>
        /// The stand-in adapter's own address, which Windows writes into each device id.
        /// </summary>
        private const ulong AdapterAddress = 0x001A7DDA7113;
        private static readonly List<BluetoothLEDevice> inRange = new List<BluetoothLEDevice>();
        private readonly GattDeviceService[] services;

        /// <summary>
        /// Stand-in only: a peripheral, out of range until InRange is set. An empty localName
        /// advertises no name.
        /// </summary>
        public BluetoothLEDevice(ulong address, string name, string localName, short rssi, ushort maxPduSize, params GattDeviceService[] services)
        {
            BluetoothAddress = address;
            Name = name;
            LocalName = localName;
            Rssi = rssi;
            Session = new GattSession(maxPduSize);
            DeviceInformation = new DeviceInformation("BluetoothLE#BluetoothLE" + Format(AdapterAddress) + "-" + Format(address));
            this.services = services;
            foreach (var service in services)
                service.Device = this;
        }

        public string Name { get; }
        public ulong BluetoothAddress { get; }
        public DeviceInformation DeviceInformation { get; }
        internal string LocalName { get; }
        internal short Rssi { get; }
        internal GattSession Session { get; }

        /// <summary>
        /// Stand-in only: puts the peripheral in range of the radio, or takes it out.
        /// </summary>
        public bool InRange
        {
            get { lock (inRange) return inRange.Contains(this); }
            set { lock (inRange) { inRange.Remove(this); if (value) inRange.Add(this); } }
        }

        internal static BluetoothLEDevice[] AllInRange()
        {
            lock (inRange) return inRange.ToArray();
        }

        public static Task<BluetoothLEDevice> FromBluetoothAddressAsync(ulong bluetoothAddress, BluetoothAddressType addressType = BluetoothAddressType.Public)
        {
            return Task.FromResult(AllInRange().FirstOrDefault(d => d.BluetoothAddress == bluetoothAddress));
        }

        /// <summary>
        /// Stand-in only: true from a GATT services request until the device object is disposed,
        /// as Windows keeps the connection open that long.
        /// </summary>
        public bool Connected { get; private set; }

        public Task<GattDeviceServicesResult> GetGattServicesAsync()
        {
            Connected = true;
            return Task.FromResult(new GattDeviceServicesResult(services));
        }

        public void Dispose() { Connected = false; }

        /// <summary>
        /// Lowercase xx:xx:xx:xx:xx:xx, as in a Windows device id.
        /// </summary>
        private static string Format(ulong address)
        {
            return string.Join(":", Enumerable.Range(0, 6).Select(i => ((address >> (40 - 8 * i)) & 0xFF).ToString("x2")));
        }
    }
}

namespace Windows.Devices.Bluetooth.Advertisement
{
    public enum BluetoothLEScanningMode
    {
        Active
    }

    public enum BluetoothLEAdvertisementWatcherStatus
    {
        Created,
        Started,
        Stopped
    }

    public class BluetoothLEAdvertisement
    {
        public string LocalName { get; internal set; }
    }

    public class BluetoothLEAdvertisementReceivedEventArgs
    {
        internal BluetoothLEAdvertisementReceivedEventArgs(BluetoothLEDevice device)
        {
            Advertisement = new BluetoothLEAdvertisement { LocalName = device.LocalName };
            BluetoothAddress = device.BluetoothAddress;
            RawSignalStrengthInDBm = device.Rssi;
        }

        public BluetoothLEAdvertisement Advertisement { get; }
        public ulong BluetoothAddress { get; }
        public short RawSignalStrengthInDBm { get; }
    }

    public class BluetoothLEAdvertisementWatcher
    {
        private readonly object gate = new object();
        private object run;

        public BluetoothLEScanningMode ScanningMode { get; set; }
        public bool AllowExtendedAdvertisements { get; set; }
        public BluetoothLEAdvertisementWatcherStatus Status { get; private set; } = BluetoothLEAdvertisementWatcherStatus.Created;
        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;

        public void Start()
        {
            lock (gate)
            {
                if (run != null) return;
                var thisRun = run = new object();
                Status = BluetoothLEAdvertisementWatcherStatus.Started;
                Task.Run(() => Advertise(thisRun));
            }
        }

        /// <summary>
        /// Once Stop returns, no Received is raised: each one is raised under the lock that Stop takes.
        /// </summary>
        public void Stop()
        {
            lock (gate)
            {
                run = null;
                Status = BluetoothLEAdvertisementWatcherStatus.Stopped;
            }
        }

        /// <summary>
        /// One background loop for each Start: every peripheral in range advertises about every 100 ms.
        /// </summary>
        private async Task Advertise(object thisRun)
        {
            while (run == thisRun)
            {
                foreach (var device in BluetoothLEDevice.AllInRange())
                {
                    lock (gate)
                    {
                        if (run == thisRun)
                            Received?.Invoke(this, new BluetoothLEAdvertisementReceivedEventArgs(device));
                    }
                }
                await Task.Delay(100);
            }
        }
    }
}
