/*
 * Holds what a scan learned about one advertiser: name, MAC text, address, signal strength, and
 * the opened BluetoothLEDevice. The object owns that device and disposes it in Dispose, which the
 * finalizer also calls.
 */
using System;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;

namespace LibBLE
{
    public class BLEInfo
    {
        public string Name;
        public string MacAddress;
        public bool IsOldModule;
        public UInt64 BluetoothAddress;
        public Int16 RSSI;

        public BluetoothLEDevice Device;
        public BluetoothLEAdvertisement Advertisement;

        public BLEInfo(BluetoothLEDevice device, BluetoothLEAdvertisement advertisement, Int16 nRSSI)
        {
            Device = device;
            Name = device.Name;
            // Takes the segment after the first '-' of the device id, up to the next '-',
            // uppercased; an id without '-' throws here.
            MacAddress = device.DeviceInformation.Id.Split(new char[] { '-' })[1].ToUpper();
            BluetoothAddress = device.BluetoothAddress;
            Advertisement = advertisement;
            RSSI = nRSSI;
        }

        ~BLEInfo()
        {
            Dispose();
        }

        public void Dispose()
        {
            Device?.Dispose();
            Device = null;
            Advertisement = null;
        }
    }
}
