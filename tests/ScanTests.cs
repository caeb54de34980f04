/*
 * Tests IosConnectionService.Scan and ScanAll against the two files that Support's WriteDevices
 * and WriteEntities rewrite in each test: a device list for USB and Wi-Fi, and a Win32_PnPEntity
 * table for Bluetooth and for USB devices with no UDID. Because each test overwrites shared files,
 * the assembly runs its tests one at a time.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;
using static TelriDex.Tests.Support;

namespace TelriDex.Tests
{
    /// <summary>USB and Wi-Fi through the device stand-in, Bluetooth and the trust fallback through the WMI stand-in.</summary>
    public class ScanTests
    {
        [Fact]
        public void UsbAndWifiScansListTheirOwnDevicesNamedByTheTools()
        {
            // Only the first two lines are good; the three usb lines after them carry an error
            // message, a string that is not a UDID and a three-letter value, and Single() below
            // fails if any of them is listed.
            WriteDevices(UsbLine, WifiLine, "usb\tERROR: Unable to retrieve device list\tx\tx\tx",
                "usb\tzz-not-a-udid-zzzz\tx\tx\tx", "usb\tabc\tx\tx\tx");

            var usb = IosConnectionService.Scan(IosLinkMode.Usb).Single();
            // Name, product type and iOS version must match the fields of UsbLine, Detail is the
            // link label and the device counts as ready.
            Assert.Equal(new object[] { UsbUdid, "iPhone de Marie", "iPhone12,1", "17.5.1", "USB", true },
                new object[] { usb.Udid, usb.Name, usb.ProductType, usb.ProductVersion, usb.Detail, usb.Ready });

            var wifi = IosConnectionService.Scan(IosLinkMode.Wifi).Single();
            Assert.Equal(new object[] { WifiUdid, "iPad du salon", "iPad13,1", "16.7.2", "Wi-Fi", true },
                new object[] { wifi.Udid, wifi.Name, wifi.ProductType, wifi.ProductVersion, wifi.Detail, wifi.Ready });

            // A tool that stalls with its output open is killed after 20 s and counts as no output.
            string nameTool = Beside("native", "idevicename.exe");
            // The tool's text is kept so the finally can restore it; left replaced, every later
            // scan would hit the stalled tool.
            string script = File.ReadAllText(nameTool);
            var watch = Stopwatch.StartNew();
            try
            {
                // The replacement sleeps 60 s with its output open; the scan must still list the
                // device under the same name.
                File.WriteAllText(nameTool, "#!/bin/sh\nexec sleep 60\n");
                Assert.Equal("iPad du salon", IosConnectionService.Scan(IosLinkMode.Wifi).Single().Name);
            }
            finally { File.WriteAllText(nameTool, script); }
            // At least 19 s shows the 20 s limit was waited out; at most 40 s shows the 60 s sleep
            // was not.
            Assert.InRange(watch.Elapsed.TotalSeconds, 19, 40);
        }

        [Fact]
        public void ScanAllListsUsbThenWifiThenBluetooth()
        {
            // Wi-Fi is written before USB, so the order asserted below comes from ScanAll, not
            // from the file.
            WriteDevices(WifiLine, UsbLine);
            WriteEntities(BtIPhone);

            var all = IosConnectionService.ScanAll();

            Assert.Equal(new[] { IosLinkMode.Usb, IosLinkMode.Wifi, IosLinkMode.Bluetooth }, all.Select(d => d.Mode).ToArray());
            // Only the first two carry UDIDs from the device list; the Bluetooth entry's UDID is
            // not checked.
            Assert.Equal(new[] { UsbUdid, WifiUdid }, all.Take(2).Select(d => d.Udid));
        }

        [Fact]
        public void BluetoothScanListsAppleEntriesReadyOnlyWithStatusOk()
        {
            // Besides BtIPhone: a Bluetooth row with the same LOCALMFG code but Status Error, a
            // Bluetooth row with another LOCALMFG code, and a USB row.
            WriteEntities(BtIPhone,
                "AirPods Pro\tBTHENUM\\{0000110B}_LOCALMFG&004C\\7&2B3C&0&B4C3F0445566\tBluetooth\tError",
                "JBL Flip 5\tBTHENUM\\{0000110B}_LOCALMFG&000A\\7&3C4D&0&C4C3F0778899\tBluetooth\tOK",
                "Apple iPhone\tUSB\\VID_05AC&PID_12A8\\00008030001A2B3C\tUSB\tOK");

            var found = IosConnectionService.Scan(IosLinkMode.Bluetooth);

            // The other-code row and the USB row are left out; the two kept rows stay in file
            // order.
            Assert.Equal(new[] { "iPhone de Marie", "AirPods Pro" }, found.Select(d => d.Name));
            Assert.True(found[0].Ready);
            // Status OK gives a ready device whose Detail reads as connected; Status Error gives
            // one that is not ready, with the status in parentheses.
            Assert.Equal("Bluetooth connecte", found[0].Detail);
            Assert.False(found[1].Ready);
            Assert.Contains("(Error)", found[1].Detail);
        }

        [Fact]
        public void WithoutBluetoothClassOnlyIPhonesOnBthAreListed()
        {
            // The only BTHENUM row has PNPClass Unknown rather than Bluetooth; it must still be
            // listed, while the USB row is not.
            WriteEntities("iPad de Paul\tBTHENUM\\{0000110E}_LOCALMFG&004C\\7&9F&0&D4C3F0AABBCC\tUnknown\tOK",
                "Apple iPhone\tUSB\\VID_05AC&PID_12A8\\00008030001A2B3C\tUSB\tOK");

            var found = IosConnectionService.Scan(IosLinkMode.Bluetooth).Single();

            // Without the Bluetooth class the Detail is just Bluetooth, yet the OK status still
            // makes it ready.
            Assert.Equal(new object[] { "iPad de Paul", "Bluetooth", true }, new object[] { found.Name, found.Detail, found.Ready });
        }

        [Fact]
        public void UsbScanWithNoUdidListsEachAppleUsbNameOnceAwaitingTrust()
        {
            // The list holds only a Wi-Fi device, so the USB scan finds no UDID and must fall back
            // on the PnP table.
            WriteDevices(WifiLine);
            // Two rows share one Name under different DeviceIDs, one of them an MI_00 interface;
            // the third is an MI_01 interface of class WPD; the fourth has another VID.
            WriteEntities("Apple Mobile Device USB Driver\tUSB\\VID_05AC&PID_12A8\\1\tUSB\tOK",
                "Apple Mobile Device USB Driver\tUSB\\VID_05AC&PID_12A8&MI_00\\2\tUSB\tOK",
                "Apple iPhone\tUSB\\VID_05AC&PID_12A8&MI_01\\3\tWPD\tOK",
                "USB Mass Storage Device\tUSB\\VID_0781&PID_5581\\4\tUSB\tOK");

            var found = IosConnectionService.Scan(IosLinkMode.Usb);

            // One entry per distinct name, in file order; the row with the other VID is not
            // listed.
            Assert.Equal(new[] { "Apple Mobile Device USB Driver", "Apple iPhone" }, found.Select(d => d.Name));
            // Entries found this way are never ready, and their Detail asks the user to trust the
            // computer.
            Assert.All(found, d => Assert.False(d.Ready));
            Assert.All(found, d => Assert.Contains("Faire confiance", d.Detail));
        }
    }
}
