/*
 * Checks BLEScan's adapter test against the PnP entity list, its scan results against modules
 * placed in range, and the line format of BLEDebug.Log. Shared static state, such as the entity
 * list and Console.Out, is restored in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using Xunit;

namespace LibBLE.Tests
{
    public class BLEScanTests : Modules
    {
        [Fact]
        public void IsBleExist_FollowsTheBthLEEnumEntity()
        {
            Assert.True(BLEScan.IsBleExist());

            // The entity list is static and shared, so a copy is kept to put it back after the
            // check.
            var saved = ManagementObjectSearcher.PnPEntities.ToList();
            ManagementObjectSearcher.PnPEntities.RemoveAll(e => e.Service == "BthLEEnum");
            try
            {
                Assert.False(BLEScan.IsBleExist());
            }
            finally
            {
                ManagementObjectSearcher.PnPEntities.Clear();
                ManagementObjectSearcher.PnPEntities.AddRange(saved);
            }
        }

        [Fact]
        public async Task Start_ListsEachNamedPeripheralOnce()
        {
            InRange(0xA1B2C3D4E501, "Module A", "Module A", OldService);
            InRange(0xA1B2C3D4E502, "Module B", "Module B", Esp32Service);
            // The quiet module advertises an empty local name, and the mouse advertises a name
            // unlike its device name; neither is expected in DevList.
            InRange(0xA1B2C3D4E503, "Quiet", "", OldService);
            InRange(0xA1B2C3D4E504, "Bluetooth Mouse", "Mouse", OldService);
            var reported = new List<BLEInfo>();
            BLEScan.BLE_Received = reported.Add;
            try
            {
                await BLEScan.Start(1000);
            }
            finally
            {
                BLEScan.BLE_Received = null;
            }

            // About ten advertisements per module arrive in the 1000 ms scan, yet each module is
            // listed once, in order, and reported matches DevList entry for entry.
            Assert.Equal(new[] { "Module A", "Module B" }, BLEScan.DevList.Select(d => d.Name));
            Assert.Equal(BLEScan.DevList, reported);
            var first = BLEScan.DevList[0];
            Assert.Equal("A1:B2:C3:D4:E5:01", first.MacAddress);
            Assert.Equal(0xA1B2C3D4E501UL, first.BluetoothAddress);
            Assert.Equal(-60, first.RSSI);
        }

        [Fact]
        public async Task Start_EndsEarlyOnTheAddress_OrScansUntilStop()
        {
            InRange(0xA1B2C3D4E501, "Module A", "Module A", OldService);
            var watch = Stopwatch.StartNew();
            await BLEScan.Start(5000, 0xA1B2C3D4E501);
            // Given the target address, Start returns once that module is seen, well before the
            // 5000 ms limit.
            Assert.InRange(watch.ElapsedMilliseconds, 0, 2500);

            // With -1, Start returns while the scan keeps running, so a module added afterwards
            // still joins DevList. The loop allows up to ten seconds counted from the first Start.
            await BLEScan.Start(-1);
            InRange(0xA1B2C3D4E502, "Module B", "Module B", OldService);
            while (BLEScan.DevList.Count < 2 && watch.ElapsedMilliseconds < 10000)
                await Task.Delay(50);
            BLEScan.Stop();
            Assert.Equal(2, BLEScan.DevList.Count);
        }
    }

    public class BLEDebugTests
    {
        [Fact]
        public void Log_PrintsOneLine_TimeStampedWhenAsked()
        {
            var saved = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                BLEDebug.Log("hello", true);
                BLEDebug.Log("plain", false);
            }
            finally
            {
                Console.SetOut(saved);
            }

            var lines = output.ToString().Split(Environment.NewLine);
            // The trailing newline after the second line leaves an empty third element.
            Assert.Equal(3, lines.Length);
            Assert.Matches(@"^\d\d:\d\d:\d\d \d\d\d hello$", lines[0]);
            Assert.Equal("plain", lines[1]);
        }
    }
}
