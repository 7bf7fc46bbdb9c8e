/*
 * Runs LibBLE end to end against two modules placed in range. It reports whether a BLE adapter
 * exists and scans for two seconds, printing each module found. It then connects to the module
 * named on the command line, sends a command and optionally raw bytes, and disconnects.
 * Notifications are printed as UTF-8 text through the ReadCallBack set before Connect.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace LibBLE.Example
{
    /// <summary>
    /// Usage: [module name] [command] [bytes text]. Puts two modules in range of the stand-in radio,
    /// then checks the adapter, scans, connects, sends and disconnects as a caller of LibBLE does.
    /// </summary>
    public class Program
    {
        static async Task Main(string[] args)
        {
            #region The Windows side: two modules in range, through the stand-in in stubs/
            // This module's service has a characteristic with only the Write property, a Notify
            // one, and a 23-byte maximum PDU.
            new BluetoothLEDevice(0x3481F4A0B1C2, "HM-10", "HM-10", -58, 23,
                new GattDeviceService(Guid.Parse("0000FFF0-0000-1000-8000-00805F9B34FB"),
                    new GattCharacteristic(Guid.Parse("0000FFF2-0000-1000-8000-00805F9B34FB"), GattCharacteristicProperties.Write),
                    new GattCharacteristic(Guid.Parse("0000FFF1-0000-1000-8000-00805F9B34FB"), GattCharacteristicProperties.Notify))) { InRange = true };
            // The default target: its write characteristic allows writes with and without
            // response, and its maximum PDU is 247 bytes.
            new BluetoothLEDevice(0x24A16057F00E, "ESP32-BLE", "ESP32-BLE", -64, 247,
                new GattDeviceService(Guid.Parse("0000A002-0000-1000-8000-00805F9B34FB"),
                    new GattCharacteristic(Guid.Parse("0000C304-0000-1000-8000-00805F9B34FB"), GattCharacteristicProperties.WriteWithoutResponse | GattCharacteristicProperties.Write),
                    new GattCharacteristic(Guid.Parse("0000C305-0000-1000-8000-00805F9B34FB"), GattCharacteristicProperties.Notify))) { InRange = true };
            #endregion

            Console.WriteLine("IsBleExist : " + BLEScan.IsBleExist());

            BLEScan.BLE_Received = info => Console.WriteLine("Found : " + info.Name + ", MAC = " + info.MacAddress + ", RSSI = " + info.RSSI);
            // Waits out a 2000 ms scan, during which BLE_Received reports each module added to
            // DevList.
            await BLEScan.Start(2000);

            string name = args.Length > 0 ? args[0] : "ESP32-BLE";
            // An unknown name leaves module null, so Connect gets address 0 and its error code is
            // printed below.
            var module = BLEScan.DevList.FirstOrDefault(x => x.Name == name);
            var ctrl = new BLECtrl { ReadCallBack = bytes => Console.WriteLine("Received : " + Encoding.UTF8.GetString(bytes).TrimEnd()) };
            int err = await ctrl.Connect(module?.BluetoothAddress ?? 0);
            Console.WriteLine("Connect " + name + " : " + err + " (" + (eBleErrorCode)err + ")");
            // Sending needs a connection, so any code other than OK ends the run here.
            if (err != (int)eBleErrorCode.OK) return;

            Console.WriteLine("SendCommand : " + await ctrl.SendCommand(args.Length > 1 ? args[1] : "AT+VERSION"));
            if (args.Length > 2)
                Console.WriteLine("Send : " + await ctrl.Send(Encoding.UTF8.GetBytes(args[2])));

            await ctrl.Disconnect();
            Console.WriteLine("Disconnected");
        }
    }
}
