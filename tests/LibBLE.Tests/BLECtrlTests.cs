/*
 * Drives BLECtrl against modules placed in range through Modules. It checks what reaches each
 * characteristic's Written list and the ReadCallBack. xUnit builds a new instance for each test,
 * so notify, esp32Write and received start empty every time. Tests that set the static bFixMtu or
 * nFixMtu rely on Modules.Dispose to reset them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Xunit;

namespace LibBLE.Tests
{
    public class BLECtrlTests : Modules
    {
        private readonly GattCharacteristic notify = Characteristic(GattCharacteristicProperties.Notify);
        private readonly GattCharacteristic esp32Write = Characteristic(GattCharacteristicProperties.WriteWithoutResponse | GattCharacteristicProperties.Write, Esp32Write);
        private readonly List<byte[]> received = new List<byte[]>();

        /// <summary>
        /// Puts a characteristic with only the Write property ahead of the C304 one, so a test can
        /// tell which of the two BLECtrl picks.
        /// </summary>
        private BluetoothLEDevice Esp32Module(GattCharacteristic otherWrite = null)
        {
            otherWrite = otherWrite ?? Characteristic(GattCharacteristicProperties.Write);
            return InRange(0x24A16057F00E, "ESP32", "ESP32", Esp32Service, otherWrite, esp32Write, notify);
        }

        private async Task<BLECtrl> Connected(BluetoothLEDevice device)
        {
            // Every notification passed to ReadCallBack lands in received, and Connect must return
            // OK or the test fails here.
            var ctrl = new BLECtrl { ReadCallBack = received.Add };
            Assert.Equal((int)eBleErrorCode.OK, await ctrl.Connect(device.BluetoothAddress));
            return ctrl;
        }

        [Fact]
        public async Task Connect_Esp32Module_WritesToC304WithNotificationsOn()
        {
            var otherWrite = Characteristic(GattCharacteristicProperties.Write);
            var ctrl = await Connected(Esp32Module(otherWrite));

            Assert.True(await ctrl.SendCommand("AT"));
            Assert.Equal(Encoding.UTF8.GetBytes("AT\r\n"), Assert.Single(esp32Write.Written).Value);
            // The earlier Write characteristic stays untouched: C304 is chosen, and SendCommand
            // appends CRLF to the text.
            Assert.Empty(otherWrite.Written);
            Assert.Equal(Encoding.UTF8.GetBytes("AT\r\n"), Assert.Single(received));
        }

        [Fact]
        public async Task Send_OldModule_ResendsWithResponse()
        {
            var write = Characteristic(GattCharacteristicProperties.Write);
            var ctrl = await Connected(InRange(0x3481F4A0B1C2, "HM-10", "HM-10", OldService, write, notify));

            Assert.True(await ctrl.Send(new byte[] { 0x01, 0xFF, 0x00 }));
            var packet = Assert.Single(write.Written);
            Assert.Equal(new byte[] { 0x01, 0xFF, 0x00 }, packet.Value);
            // With only the Write property available, the bytes go out unchanged in one
            // WriteWithResponse packet.
            Assert.Equal(GattWriteOption.WriteWithResponse, packet.Option);
        }

        [Fact]
        public async Task Connect_ReturnsTheErrorCode()
        {
            // Each module misses one piece, and the expected code names it: no device at the
            // address, a random service UUID, OldService without Notify, then OldService without
            // Write.
            Assert.Equal((int)eBleErrorCode.BLE_Device_Not_Found, await new BLECtrl().Connect(0x010203040506));

            var other = InRange(0x3481F4A0B1C3, "Other", "Other", Guid.NewGuid(), Characteristic(GattCharacteristicProperties.Write), Characteristic(GattCharacteristicProperties.Notify));
            Assert.Equal((int)eBleErrorCode.Supported_Service_UUID_Not_Found, await new BLECtrl().Connect(other.BluetoothAddress));

            var noNotify = InRange(0x3481F4A0B1C4, "No notify", "No notify", OldService, Characteristic(GattCharacteristicProperties.Write));
            Assert.Equal((int)eBleErrorCode.Read_Characteristic_Not_Found, await new BLECtrl().Connect(noNotify.BluetoothAddress));

            var noWrite = InRange(0x3481F4A0B1C5, "No write", "No write", OldService, Characteristic(GattCharacteristicProperties.Notify));
            Assert.Equal((int)eBleErrorCode.Write_Characteristic_Not_Found, await new BLECtrl().Connect(noWrite.BluetoothAddress));
        }

        [Fact]
        public async Task SendCommand_CutsPackets_WithAndWithoutFixMtu()
        {
            var ctrl = await Connected(Esp32Module());
            const string text = "Temp 21.5°C, humidité 40% ok";

            // The text is 30 UTF-8 bytes, with ° and é taking two each, so a command with CRLF is
            // 32 bytes. It goes out as 20 + 12 by default and as 17 + 15 once bFixMtu is set.
            Assert.True(await ctrl.SendCommand(text));
            BLECtrl.bFixMtu = true;
            Assert.True(await ctrl.SendCommand(text));
            // An empty command still returns true but adds no packet, as the four entries below
            // show.
            Assert.True(await ctrl.SendCommand(""));

            // MaxPduSize is 23: packets carry its 20-byte ATT payload, and 17 bytes with nFixMtu 20.
            Assert.Equal(new[] { (20, GattWriteOption.WriteWithoutResponse), (12, GattWriteOption.WriteWithoutResponse), (17, GattWriteOption.WriteWithoutResponse), (15, GattWriteOption.WriteWithoutResponse) },
                         esp32Write.Written.Select(w => (w.Value.Length, w.Option)));
            Assert.Equal(Encoding.UTF8.GetBytes(text + "\r\n" + text + "\r\n"), esp32Write.Written.SelectMany(w => w.Value));
        }

        [Fact]
        public async Task Send_FailsOutOfRangeOrWithoutConnection()
        {
            Assert.False(await new BLECtrl().SendCommand("AT"));

            var device = Esp32Module();
            var ctrl = await Connected(device);
            device.InRange = false;
            // Once the device is out of range after connecting, Send returns false and nothing is
            // written.
            Assert.False(await ctrl.Send(new byte[] { 0x01 }));
            Assert.Empty(esp32Write.Written);

            // Too long without response, and refused with response too.
            var noResponseOnly = Characteristic(GattCharacteristicProperties.WriteWithoutResponse, Esp32Write);
            ctrl = await Connected(InRange(0x24A16057F00F, "ESP32", "ESP32", Esp32Service, noResponseOnly, notify));
            BLECtrl.bFixMtu = true;
            BLECtrl.nFixMtu = 100;
            // WaitAsync fails the test with a timeout if Send has not returned within five
            // seconds; Send is expected to return false.
            Assert.False(await Task.Run(() => ctrl.Send(new byte[30])).WaitAsync(TimeSpan.FromSeconds(5)));
        }

        [Fact]
        public async Task ReadCallBack_GetsRawBytes_AndBufferFullHoldsSends()
        {
            var ctrl = await Connected(Esp32Module());
            // The first notification is binary, not text, and the second reports a full buffer.
            notify.SendNotification(new byte[] { 0xC3, 0x00 });
            notify.SendNotification(Encoding.UTF8.GetBytes("Data buffer is full"));

            var send = ctrl.SendCommand("AT");
            await Task.Delay(300);
            // After 300 ms the send is still waiting and has written nothing, held back by the
            // full-buffer notification.
            Assert.False(send.IsCompleted);
            Assert.Empty(esp32Write.Written);

            notify.SendNotification(Encoding.UTF8.GetBytes("Data buffer isn't full"));
            Assert.True(await send);
            // The two buffer-state messages never reach ReadCallBack; only the binary notification
            // and the AT command bytes do.
            Assert.Equal(new[] { new byte[] { 0xC3, 0x00 }, Encoding.UTF8.GetBytes("AT\r\n") }, received);
        }

        [Fact]
        public async Task Disconnect_StopsNotificationsAndSends()
        {
            var device = Esp32Module();
            var ctrl = await Connected(device);
            await ctrl.Disconnect();
            // Only Dispose sets Connected to false, so Disconnect must dispose the device object.
            Assert.False(device.Connected);

            notify.SendNotification(new byte[] { 0x01 });
            Assert.Empty(received);
            Assert.False(await ctrl.Send(new byte[] { 0x01 }));
            Assert.Empty(esp32Write.Written);
        }
    }
}
