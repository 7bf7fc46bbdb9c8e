/*
 * Base class for test classes that need modules. InRange builds a device with one service, RSSI
 * -60 and a 23-byte maximum PDU, then records it. Dispose, which xUnit calls after each test,
 * takes every recorded device out of range and resets the static MTU settings.
 */
using System;
using System.Collections.Generic;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Xunit;

// The library keeps static state (BLEScan, BLECtrl.bFixMtu, the stand-in's radio).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LibBLE.Tests
{
    /// <summary>
    /// Puts modules in range of the stand-in radio for one test and takes them out after it.
    /// </summary>
    public abstract class Modules : IDisposable
    {
        public static readonly Guid OldService = Guid.Parse("0000FFF0-0000-1000-8000-00805F9B34FB");
        public static readonly Guid Esp32Service = Guid.Parse("0000A002-0000-1000-8000-00805F9B34FB");
        public static readonly Guid Esp32Write = Guid.Parse("0000C304-0000-1000-8000-00805F9B34FB");
        private readonly List<BluetoothLEDevice> devices = new List<BluetoothLEDevice>();

        protected BluetoothLEDevice InRange(ulong address, string name, string localName, Guid service, params GattCharacteristic[] characteristics)
        {
            var device = new BluetoothLEDevice(address, name, localName, -60, 23, new GattDeviceService(service, characteristics)) { InRange = true };
            devices.Add(device);
            return device;
        }

        protected static GattCharacteristic Characteristic(GattCharacteristicProperties properties, Guid uuid = default)
        {
            // Without a UUID, each characteristic gets a fresh random one, so it can never match a
            // known UUID by accident.
            return new GattCharacteristic(uuid == default ? Guid.NewGuid() : uuid, properties);
        }

        public void Dispose()
        {
            foreach (var device in devices)
                device.InRange = false;
            // Puts back the values the other tests assume, so a test that changed bFixMtu or
            // nFixMtu leaves later tests unaffected.
            BLECtrl.bFixMtu = false;
            BLECtrl.nFixMtu = 20;
        }
    }
}
