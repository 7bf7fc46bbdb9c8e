/*
 * Connects to one BLE peripheral by address, picks a write characteristic and a notify
 * characteristic inside a supported GATT service, and sends data in packets sized to the link.
 * Connect must succeed before Send or SendCommand, because sendBufferAsync needs
 * Write_Characteristic and Disconnect clears it. Notifications arrive in
 * Characteristic_ValueChanged. There they either toggle the shared bufferAvailable flag from the
 * peripheral's buffer-full messages or are handed to ReadCallBack. sendBufferAsync waits on that
 * flag before each packet, so the peripheral can pause a transfer already in progress.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Security.Cryptography;
using Windows.Storage.Streams;

namespace LibBLE
{
    /// <summary>
    /// One instance holds one connection: the device, service and characteristics are instance
    /// fields that Connect sets and Disconnect releases.
    /// </summary>
    public class BLECtrl
    {
        public static int ScanTimeout_ms = 10000;
        /// <summary>
        /// When true and nFixMtu is 1 to 254, packets use nFixMtu - 3 bytes instead of the
        /// session's MaxPduSize - 3. For example, 20 gives 17-byte packets.
        /// </summary>
        public static bool bFixMtu { get; set; } = false;
        public static int nFixMtu { get; set; } = 20;

        private BluetoothLEDevice bluetoothLeDevice;
        private GattDeviceService Selected_Service;
        private GattCharacteristic Write_Characteristic;
        private GattCharacteristic Read_Characteristic;
        public bool bConnect = false;                           //指定的BLE是否可以連線
        public Action<byte[]> ReadCallBack;
        /// <summary>
        /// Connect sets this to the module whose service it chose; when both services are offered
        /// it ends as ESP32.
        /// </summary>
        private eBleModule BleModule = eBleModule.Unknown;

        /// <summary>
        /// Returns an eBleErrorCode as int, OK on success, and stops at the first failing step. A
        /// failure after the service is chosen leaves the device and service fields set, and
        /// Disconnect disposes them.
        /// </summary>
        public async Task<int> Connect(UInt64 BluetoothAddress)
        {
            bluetoothLeDevice = await BluetoothLEDevice.FromBluetoothAddressAsync(BluetoothAddress);
            // FromBluetoothAddressAsync yields null when no device answers at that address.
            if (bluetoothLeDevice == null) return (int)eBleErrorCode.BLE_Device_Not_Found;

            #region 檢查並取得 peripheral 內的 Service
            GattDeviceServicesResult GetServicesResult = await bluetoothLeDevice.GetGattServicesAsync();
            if (GetServicesResult.Status != GattCommunicationStatus.Success)
                return (int)eBleErrorCode.Fail_Get_Gatt_Services;

            var vServices = GetServicesResult.Services;
            // Services are matched on their uppercase UUID text. If both are offered, the ESP32
            // block below runs second and its choice wins.
            var supportService_OldModule = vServices.Where(x => x.Uuid.ToString().ToUpper().Contains("0000FFF0-0000-1000-8000-00805F9B34FB")).FirstOrDefault();   //老模塊提供的 Service
            var supportService_ESP32 = vServices.Where(x => x.Uuid.ToString().ToUpper().Contains("0000A002-0000-1000-8000-00805F9B34FB")).FirstOrDefault();    //ESP32 提供的 Service

            if (supportService_OldModule != null)
            {
                Selected_Service = supportService_OldModule;
                BleModule = eBleModule.Old;
                BLEDebug.Log("Support OldModule");
            }

            if (supportService_ESP32 != null)
            {
                Selected_Service = supportService_ESP32;
                BleModule = eBleModule.ESP32;
                BLEDebug.Log("Support ESP32");
            }

            if (Selected_Service == null)
                return (int)eBleErrorCode.Supported_Service_UUID_Not_Found;
            #endregion

            #region 取得 Service 內的 Characteristics
            // Access is requested before the characteristics are listed; any status other than
            // Allowed ends the attempt.
            DeviceAccessStatus accessStatus = await Selected_Service.RequestAccessAsync();
            if (accessStatus != DeviceAccessStatus.Allowed)
                return (int)eBleErrorCode.Not_Allowed_Access_Service;

            GattCharacteristicsResult getCharacteristicsResult = await Selected_Service.GetCharacteristicsAsync();
            if (getCharacteristicsResult.Status != GattCommunicationStatus.Success)
                return (int)eBleErrorCode.Fail_Get_Characteristics;
            #endregion

            #region 設定各個 Characteristics，enable Read，取得 Write
            var vc = getCharacteristicsResult.Characteristics;
            // Only characteristics that accept Write or WriteWithoutResponse can be used for
            // sending; the notify characteristic is taken from the full list vc.
            var vCharacteristics = vc.Where(x => x.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Write) |
                                                 x.CharacteristicProperties.HasFlag(GattCharacteristicProperties.WriteWithoutResponse)).ToList();

            // The old-module choice is the first candidate with the Write flag. An ESP32
            // candidate, matched by UUID prefix, replaces it below whenever one exists, whichever
            // service was chosen.
            var chWrite_OldModule = vCharacteristics.Where(x => x.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Write)).FirstOrDefault();                             //老模塊的 Write Characteristics
            var chWrite_ESP32 = vCharacteristics.Where(x => x.Uuid.ToString().ToLower().StartsWith("0000c304")).FirstOrDefault();                                                    //ESP32 的 Write Characteristics
            var chRead = vc.Where(x => x.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify)).FirstOrDefault();                                                     //共通 Notify Characteristics
            BLEDebug.Log("vCharacteristics : " + vCharacteristics.Count + ", read : " + chRead?.Uuid, true);

            if (chWrite_OldModule != null)
            {
                Write_Characteristic = chWrite_OldModule;
                BLEDebug.Log("Old Write : " + Write_Characteristic.Uuid, true);
            }

            if (chWrite_ESP32 != null)
            {
                Write_Characteristic = chWrite_ESP32;
                BLEDebug.Log("ESP32 Write : " + Write_Characteristic.Uuid, true);
            }

            try
            {
                // Notification is enabled by writing Notify to the client configuration
                // descriptor. The handler is attached and Read_Characteristic stored only when
                // that write succeeds; otherwise Connect logs and goes on with no incoming data.
                if (chRead != null)
                {
                    await chRead.Service.RequestAccessAsync();
                    await chRead.Service.GetCharacteristicsAsync();
                    _ = chRead.WriteClientCharacteristicConfigurationDescriptorWithResultAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
                    var chWriteResult = await chRead.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);

                    if (chWriteResult == GattCommunicationStatus.Success)
                    {
                        chRead.ValueChanged += Characteristic_ValueChanged;
                        Read_Characteristic = chRead;
                    }
                    else
                    {
                        BLEDebug.Log("error chWriteResult: " + chWriteResult, true);
                    }
                }
                else
                    return (int)eBleErrorCode.Read_Characteristic_Not_Found;
            }
            catch (Exception ex)
            {
                // Any exception while enabling notifications ends Connect with
                // Fail_Write_Descriptor, even though a write characteristic may already be chosen.
                BLEDebug.Log("WriteClientCharacteristicConfigurationDescriptorAsync . Exception : " + ex.ToString());
                return (int)eBleErrorCode.Fail_Write_Descriptor;
            }

            // This is checked after the notification setup, so a device lacking both
            // characteristics reports Read_Characteristic_Not_Found first.
            if (Write_Characteristic == null)
                return (int)eBleErrorCode.Write_Characteristic_Not_Found;
            #endregion

            return (int)eBleErrorCode.OK;
        }

        /// <summary>
        /// Every teardown step tolerates failure: each descriptor write has its own empty catch and
        /// the outer catch only logs, so Disconnect does not throw. Each field is null-checked, so
        /// it also works after a partial Connect.
        /// </summary>
        public async Task Disconnect()
        {
            // bufferAvailable is set true first so that a sendBufferAsync waiting on a buffer-full
            // notice is let go, since no notification will clear it once the handler is removed.
            try
            {
                //stop notification
                bufferAvailable = true;
                if (Read_Characteristic != null)
                {
                    // The handler is removed before notifications are disabled, so late
                    // notifications no longer reach ReadCallBack or change bufferAvailable.
                    Read_Characteristic.ValueChanged -= Characteristic_ValueChanged;
                    try
                    {
                        await Read_Characteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.None);
                    }
                    catch (Exception) { }
                }

                //stop notification
                if (Write_Characteristic != null)
                {
                    try
                    {
                        await Write_Characteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.None);
                    }
                    catch (Exception) { }
                }

                // With Write_Characteristic cleared, later sends return
                // Write_Characteristic_Not_Found until Connect runs again.
                Read_Characteristic = null; Write_Characteristic = null;

                #region Disconnect
                if (Selected_Service != null)
                {
                    Selected_Service.Dispose();
                    Selected_Service = null;
                    try
                    {
                        GC.SuppressFinalize(Selected_Service);
                    }
                    catch (Exception) { }
                }
                bluetoothLeDevice?.Dispose();
                bluetoothLeDevice = null;
                #endregion

                BLEDebug.Log("Disconnect OK", true);
            }
            catch (Exception ex)
            {
                BLEDebug.Log("Disconnect . Exception : " + ex.ToString(), true);
            }
        }

        /// <summary>
        /// Appends CRLF and sends the text as UTF-8. Null or empty text returns true without
        /// writing. True means every packet was written.
        /// </summary>
        public async Task<bool> SendCommand(string mData)
        {
            if (string.IsNullOrEmpty(mData)) return true;
            BLEDebug.Log("==== SendCommand Start ====\r\n" + mData.Trim(), true);
            BLEDebug.Log("===========================", true);

            var writeBuffer = CryptographicBuffer.ConvertStringToBinary(mData + "\r\n", BinaryStringEncoding.Utf8);
            var err = await sendBufferAsync(writeBuffer);
            return err == (int)eBleErrorCode.OK;
        }

        /// <summary>
        /// Sends the bytes unchanged; null or empty input counts as success and nothing is written.
        /// </summary>
        public async Task<bool> Send(byte[] byteData)
        {
            if (byteData == null || byteData.Length == 0) return true;
            BLEDebug.Log("Send : " + byteData.Length, true);

            var buffer = byteData.AsBuffer();
            var err = await sendBufferAsync(buffer);
            return err == (int)eBleErrorCode.OK;
        }

        /// <summary>
        /// Cuts the buffer into consecutive pieces of blockSize bytes, with only the last one
        /// possibly shorter. For example, 45 bytes with blockSize 17 give ceil(45/17) = 3 packets
        /// of 17, 17 and 11 bytes. An empty buffer gives no packets.
        /// </summary>
        public static byte[][] splitBuffer(IBuffer buffer, int blockSize)
        {
            byte[] arr = buffer.ToArray();
            int packetCount = (int)Math.Ceiling((double)arr.Length / blockSize);
            byte[][] retval = new byte[packetCount][];
            for (int i = 0; i < packetCount; ++i)
            {
                var srcOffset = i * blockSize;
                var copyLength = Math.Min(blockSize, arr.Length - srcOffset);
                var packet = new byte[copyLength];
                System.Buffer.BlockCopy(arr, srcOffset, packet, 0, copyLength);

                retval[i] = packet;
            }
            return retval;
        }

        /// <summary>
        /// Cleared and set by peripheral notifications, and also set by Disconnect. sendBufferAsync
        /// polls it every 10 ms before each packet write.
        /// </summary>
        private bool bufferAvailable = true;

        /// <summary>
        /// HResult values compared against exceptions from the write call, to decide when a packet
        /// switches to write with response.
        /// </summary>
        private readonly int E_BLUETOOTH_ATT_WRITE_NOT_PERMITTED = unchecked((int)0x80650003);
        private readonly int E_BLUETOOTH_ATT_INVALID_PDU = unchecked((int)0x80650004);
        private readonly int E_ACCESSDENIED = unchecked((int)0x80070005);

        /// <summary>
        /// Returns an eBleErrorCode value, OK on success.
        /// </summary>
        private async Task<int> sendBufferAsync(IBuffer buffer)
        {
            if (Write_Characteristic == null)
            {
                BLEDebug.Log("Write Characteristic Not Found.", true);
                return (int)eBleErrorCode.Write_Characteristic_Not_Found;
            }

            // Three bytes are left for the ATT write header. Without the fixed MTU, a session
            // MaxPduSize of 247 gives 244-byte packets.
            int packetSize = (BLECtrl.bFixMtu && BLECtrl.nFixMtu > 0 && BLECtrl.nFixMtu < 255) ? (BLECtrl.nFixMtu - 3) : Write_Characteristic.Service.Session.MaxPduSize - 3;
            try
            {
                if (buffer == null || buffer.Length == 0) return (int)eBleErrorCode.OK;
                var bufferList = splitBuffer(buffer, packetSize);

                // Packets go strictly in order, and each one, retries included, finishes before
                // the next starts. A packet that runs out of attempts aborts the rest with
                // Write_Failed.
                foreach (byte[] data in bufferList)
                {
                    // Both values are per packet, so each packet starts with a write without
                    // response and a fresh retry count.
                    bool bForceREQ = false;
                    int nRetry = 0;
                    while (true)
                    {
                        try
                        {
                            // This wait has no timeout. It ends only when a notification or
                            // Disconnect sets bufferAvailable true.
                            while (bufferAvailable == false)
                                await Task.Delay(10);
                            if (!bForceREQ)
                            {
                                var writeResult = await Write_Characteristic.WriteValueWithResultAsync(data.AsBuffer(), GattWriteOption.WriteWithoutResponse);
                                // A failed status throws a plain Exception whose HResult matches
                                // none of the three codes, so it takes the counted retries, not
                                // the switch to write with response.
                                if (writeResult.Status != GattCommunicationStatus.Success) throw new Exception("Write status : " + writeResult.Status);
                            }
                            else
                            {
                                // Once forced, the packet keeps using write with response through
                                // its counted retries, because bForceREQ is reset only after a
                                // success.
                                var writeResult = await Write_Characteristic.WriteValueWithResultAsync(data.AsBuffer(), GattWriteOption.WriteWithResponse);
                                if (writeResult.Status != GattCommunicationStatus.Success) throw new Exception("Write status : " + writeResult.Status);
                                bForceREQ = false;
                            }

                            break;
                        }
                        catch (Exception ex)
                        {
                            // These errors retry once at once with response and do not use up
                            // nRetry; a packet refused again with response does.
                            if (!bForceREQ && (ex.HResult == E_ACCESSDENIED
                                || ex.HResult == E_BLUETOOTH_ATT_WRITE_NOT_PERMITTED
                                || ex.HResult == E_BLUETOOTH_ATT_INVALID_PDU))
                            {
                                bForceREQ = true;
                                BLEDebug.Log("BLE err=E_BLUETOOTH_ATT_INVALID_PDU -> write with response	TEMP NG!", true);
                                continue;
                            }
                            else
                            if (nRetry < 3)
                            {
                                // Counted retries wait 100 ms each. Counting the one uncounted
                                // switch, a packet gets at most five attempts: first write, forced
                                // write, then three retries.
                                nRetry++;
                                await Task.Delay(100);
                                BLEDebug.Log("Retry...", true);
                                continue;
                            }
                            else
                            {
                                BLEDebug.Log("exception : " + ex.ToString() + "\r\n" + ex.StackTrace);
                                return (int)eBleErrorCode.Write_Failed;
                            }
                        }
                    }
                }

                return (int)eBleErrorCode.OK;
            }
            catch (Exception ex)
            {
                // Exceptions outside the per-packet loop, such as from splitting the buffer, also
                // map to Write_Failed.
                BLEDebug.Log("wrRead : " + ex.ToString());
                return (int)eBleErrorCode.Write_Failed;
            }
        }

        private void Characteristic_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            // Each notification is decoded as UTF-8 for the log and the flow-control check;
            // ReadCallBack receives the raw bytes, not the text.
            CryptographicBuffer.CopyToByteArray(args.CharacteristicValue, out byte[] bytes);
            var text = Encoding.UTF8.GetString(bytes);
            BLEDebug.Log("==== Read Start ====\r\n" + text, true);
            BLEDebug.Log("====================", true);

            // Flow-control phrases are matched anywhere in the text and consumed here.
            // ReadCallBack never sees a notification containing either phrase, and it runs
            // synchronously inside this event handler.
            if (text.Contains("Data buffer is full"))
            {
                bufferAvailable = false;
            }
            else
            if (text.Contains("Data buffer isn't full"))
            {
                bufferAvailable = true;
            }
            else
            if (ReadCallBack != null)
                ReadCallBack(bytes);
        }
    }
}
