// Stand-in for the Windows GATT client and the modules' GATT servers: the real API runs only on
// Windows. Writes are checked and answered as the Windows stack answers them, and an accepted write
// comes back as a notification, as from a serial module whose output is wired to its input.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    /// <summary>
    /// Models the GATT services and characteristics of peripherals: a write is checked against
    /// range, properties and the session's PDU size, recorded in Written, then passed to the
    /// service's first Notify characteristic, which raises ValueChanged only once its client
    /// configuration is Notify.
    /// </summary>
    public enum GattCommunicationStatus
    {
        Success = 0,
        Unreachable = 1,
        ProtocolError = 2
    }

    /// <summary>
    /// The flag values of the Bluetooth characteristic properties.
    /// </summary>
    [Flags]
    public enum GattCharacteristicProperties
    {
        WriteWithoutResponse = 4,
        Write = 8,
        Notify = 16
    }

    public enum GattClientCharacteristicConfigurationDescriptorValue
    {
        None = 0,
        Notify = 1
    }

    public enum GattWriteOption
    {
        WriteWithResponse,
        WriteWithoutResponse
    }

    public class GattSession
    {
        internal GattSession(ushort maxPduSize) { MaxPduSize = maxPduSize; }
        public ushort MaxPduSize { get; }
    }

    public class GattDeviceServicesResult
    {
        internal GattDeviceServicesResult(IReadOnlyList<GattDeviceService> services) { Services = services; }
        /// <summary>
        /// In this stub, Status is always Success, whereas Windows reports Unreachable or another
        /// failure when the services cannot be read.
        /// </summary>
        public GattCommunicationStatus Status => GattCommunicationStatus.Success;
        public IReadOnlyList<GattDeviceService> Services { get; }
    }

    public class GattCharacteristicsResult
    {
        internal GattCharacteristicsResult(IReadOnlyList<GattCharacteristic> characteristics) { Characteristics = characteristics; }
        public GattCommunicationStatus Status => GattCommunicationStatus.Success;
        public IReadOnlyList<GattCharacteristic> Characteristics { get; }
    }

    public class GattWriteResult
    {
        internal GattWriteResult(GattCommunicationStatus status) { Status = status; }
        public GattCommunicationStatus Status { get; }
    }

    public class GattValueChangedEventArgs
    {
        internal GattValueChangedEventArgs(IBuffer value) { CharacteristicValue = value; }
        public IBuffer CharacteristicValue { get; }
    }

    public class GattDeviceService : IDisposable
    {
        private readonly GattCharacteristic[] characteristics;

        /// <summary>
        /// Stand-in only: a service of a peripheral, with its characteristics.
        /// </summary>
        public GattDeviceService(Guid uuid, params GattCharacteristic[] characteristics)
        {
            Uuid = uuid;
            this.characteristics = characteristics;
            foreach (var characteristic in characteristics)
                characteristic.Service = this;
        }

        public Guid Uuid { get; }
        public GattSession Session => Device.Session;
        internal BluetoothLEDevice Device { get; set; }

        public Task<DeviceAccessStatus> RequestAccessAsync()
        {
            // Access is always granted here, while on Windows the call can also return a denied
            // status.
            return Task.FromResult(DeviceAccessStatus.Allowed);
        }

        public Task<GattCharacteristicsResult> GetCharacteristicsAsync()
        {
            return Task.FromResult(new GattCharacteristicsResult(characteristics));
        }

        internal GattCharacteristic NotifyCharacteristic()
        {
            return characteristics.FirstOrDefault(c => c.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify));
        }

        /// <summary>
        /// The stand-in holds no session open for a service object.
        /// </summary>
        public void Dispose() { }
    }

    public class GattCharacteristic
    {
        private const int E_BLUETOOTH_ATT_WRITE_NOT_PERMITTED = unchecked((int)0x80650003);
        private const int E_BLUETOOTH_ATT_INVALID_PDU = unchecked((int)0x80650004);
        private GattClientCharacteristicConfigurationDescriptorValue clientConfiguration = GattClientCharacteristicConfigurationDescriptorValue.None;

        /// <summary>
        /// Stand-in only: a characteristic of a module's service.
        /// </summary>
        public GattCharacteristic(Guid uuid, GattCharacteristicProperties properties)
        {
            Uuid = uuid;
            CharacteristicProperties = properties;
        }

        public Guid Uuid { get; }
        public GattCharacteristicProperties CharacteristicProperties { get; }
        public GattDeviceService Service { get; internal set; }
        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        /// <summary>
        /// Stand-in only: each write the module accepted, in order.
        /// </summary>
        public List<(byte[] Value, GattWriteOption Option)> Written { get; } = new List<(byte[], GattWriteOption)>();

        public async Task<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue value)
        {
            return (await WriteClientCharacteristicConfigurationDescriptorWithResultAsync(value)).Status;
        }

        /// <summary>
        /// Only a characteristic with Notify has the client configuration descriptor.
        /// </summary>
        public Task<GattWriteResult> WriteClientCharacteristicConfigurationDescriptorWithResultAsync(GattClientCharacteristicConfigurationDescriptorValue value)
        {
            if (!CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify))
                return Task.FromResult(new GattWriteResult(GattCommunicationStatus.ProtocolError));
            clientConfiguration = value;
            return Task.FromResult(new GattWriteResult(GattCommunicationStatus.Success));
        }

        public Task<GattWriteResult> WriteValueWithResultAsync(IBuffer value, GattWriteOption writeOption)
        {
            byte[] bytes = value.ToArray();
            if (!Service.Device.InRange)
                return Task.FromResult(new GattWriteResult(GattCommunicationStatus.Unreachable));
            if (writeOption == GattWriteOption.WriteWithoutResponse)
            {
                if (!CharacteristicProperties.HasFlag(GattCharacteristicProperties.WriteWithoutResponse))
                    throw new COMException("Write without response is not permitted.", E_BLUETOOTH_ATT_WRITE_NOT_PERMITTED);
                if (bytes.Length > Service.Session.MaxPduSize - 3)
                    throw new COMException("The packet is longer than the ATT payload.", E_BLUETOOTH_ATT_INVALID_PDU);
            }
            else if (!CharacteristicProperties.HasFlag(GattCharacteristicProperties.Write))
                throw new COMException("Write with response is not permitted.", E_BLUETOOTH_ATT_WRITE_NOT_PERMITTED);

            Written.Add((bytes, writeOption));
            // Windows itself never turns a client's write into a notification. This echo models a
            // module whose output is wired to its input, and a service with no Notify
            // characteristic drops it.
            Service.NotifyCharacteristic()?.SendNotification(bytes);
            return Task.FromResult(new GattWriteResult(GattCommunicationStatus.Success));
        }

        /// <summary>
        /// Stand-in only: the module sends value; it reaches ValueChanged only while the client
        /// configuration is Notify.
        /// </summary>
        public void SendNotification(byte[] value)
        {
            if (clientConfiguration == GattClientCharacteristicConfigurationDescriptorValue.Notify)
                ValueChanged?.Invoke(this, new GattValueChangedEventArgs(value.AsBuffer()));
        }
    }
}
