/*
 * Scans BLE advertisements with one shared static watcher and collects named devices in DevList.
 * Start clears the list, starts an active scan and checks once per second until the time runs out
 * or a target address is seen, then stops. Watcher_Received ignores nameless advertisements, opens
 * the device, skips repeats by name and MAC, then reports each new device through BLE_Received.
 * Everything is static, so only one scan can run per process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;

namespace LibBLE
{
    public class BLEScan
    {
        /// <summary>
        /// Queries WMI for Plug and Play entities served by BthLEEnum; true if any exist, and any
        /// error gives false.
        /// </summary>
        public static bool IsBleExist()
        {
            BLEDebug.Log("BLEScan.IsBleExist() Start", true);
            bool bExist = false;

            try
            {
                System.Management.SelectQuery query = new System.Management.SelectQuery("SELECT DeviceId FROM Win32_PnPEntity WHERE service='BthLEEnum'");
                using (System.Management.ManagementObjectSearcher moSearcher = new System.Management.ManagementObjectSearcher(query))
                using (System.Management.ManagementObjectCollection moCollection = moSearcher.Get())
                    bExist = moCollection.Count > 0;
            }
            catch (Exception ex)
            {
                BLEDebug.Log(ex.ToString(), true);
                bExist = false;
            }

            BLEDebug.Log("BLEScan.IsBleExist() End", true);
            return bExist;
        }

        /// <summary>
        /// BluetoothAddress 0 means there is no target, so the scan always runs its full time.
        /// </summary>
        public static async Task Start(int ScanTime_ms = 10000, UInt64 BluetoothAddress = 0)
        {
            try
            {
                m_bFound = false;
                m_BluetoothAddress = BluetoothAddress;
                DevList.Clear();

                // The watcher is created once and reused, so the Received handler is attached only
                // once across scans.
                if (watcher == null)
                {
                    watcher = new BluetoothLEAdvertisementWatcher();
                    watcher.ScanningMode = BluetoothLEScanningMode.Active;
                    watcher.Received += Watcher_Received;
                    watcher.AllowExtendedAdvertisements = true;
                }

                // A scan already running is stopped and then restarted, keeping the list that was
                // just cleared.
                if (watcher.Status == BluetoothLEAdvertisementWatcherStatus.Started)
                    BLEScan.Stop();

                BLEDebug.Log("watcher.Start()", true);
                watcher.Start();

                if (ScanTime_ms >= 0)
                {
                    // Only whole seconds count: 2500 ms gives two one-second waits, and anything
                    // under 1000 stops the watcher right after it starts. A negative time leaves
                    // it running until Stop.
                    int nTimeoutSec = ScanTime_ms / 1000;
                    for (int i = 0; i < nTimeoutSec; i++)
                    {
                        await Task.Delay(1000);
                        if (m_bFound) break;
                    }

                    Stop();
                }
            }
            catch (Exception ex)
            {
                BLEDebug.Log(ex.ToString(), true);
            }
        }

        public static void Stop()
        {
            try
            {
                BLEDebug.Log("watcher.Stop()", true);
                watcher?.Stop();
            }
            catch (Exception ex)
            {
                BLEDebug.Log(ex.ToString(), true);
            }
        }

        static BluetoothLEAdvertisementWatcher watcher = null;
        /// <summary>
        /// Shared by all scans and cleared by each Start. Entries own their BluetoothLEDevice, and
        /// clearing the list does not dispose them.
        /// </summary>
        public static List<BLEInfo> DevList = new List<BLEInfo>();
        public static Action<BLEInfo> BLE_Received = null;

        private static bool m_bFound { get; set; }
        private static UInt64 m_BluetoothAddress { get; set; }
        /// <summary>
        /// This async void handler can run for several advertisements at once, and it catches
        /// everything because no exception can reach the watcher.
        /// </summary>
        private async static void Watcher_Received(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args)
        {
            try
            {
                if (string.IsNullOrEmpty(args.Advertisement.LocalName))
                    return;

                // The device is opened by its public address; a null result, or a name containing
                // "Bluetooth", is dropped and disposed.
                BluetoothLEDevice dev = await BluetoothLEDevice.FromBluetoothAddressAsync(args.BluetoothAddress, BluetoothAddressType.Public);
                if (dev == null || dev.Name.Contains("Bluetooth"))
                {
                    dev?.Dispose();
                    return;
                }

                var info = new BLEInfo(dev, args.Advertisement, args.RawSignalStrengthInDBm);
                if (info == null) return;

                lock (DevList)
                {
                    foreach (var d in DevList)
                    {
                        if (d == null) continue;
                        // Duplicates are judged by name plus MAC. A repeat disposes the new
                        // BLEInfo and its device and does not raise BLE_Received again, so the
                        // listed RSSI stays from the first sighting.
                        if (d.Name == info.Name && d.MacAddress == info.MacAddress)
                        {
                            info.Dispose();
                            return;
                        }
                    }

                    DevList.Add(info);
                }
                BLEDebug.Log(info.Name + ", MAC = " + info.MacAddress + ", RSSI = " + info.RSSI, true);
                // BLE_Received is invoked outside the lock, once per newly listed device.
                if (BLE_Received != null) BLE_Received.Invoke(info);

                // A match sets the flag that Start checks at its next one-second tick, which ends
                // the scan early.
                if (m_BluetoothAddress != 0)
                {
                    if (info.BluetoothAddress == m_BluetoothAddress)
                        m_bFound = true;
                }
            }
            catch (Exception ex)
            {
                BLEDebug.Log(ex.ToString(), true);
            }
        }
    }
}
