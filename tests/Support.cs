using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The tests share native/devices.tsv, wmi/Win32_PnPEntity.tsv, the update port and the display.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelriDex.Tests
{
    /// <summary>The stand-ins' data beside the test assembly, the form's private parts, and its messages.</summary>
    internal static class Support
    {
        public const string UsbUdid = "00008030-001A2B3C4D5E802E";
        public const string WifiUdid = "a1b2c3d4e5f60718293a4b5c6d7e8f9012345678";
        public const string UsbLine = "usb\t" + UsbUdid + "\tiPhone de Marie\tiPhone12,1\t17.5.1";
        public const string WifiLine = "wifi\t" + WifiUdid + "\tiPad du salon\tiPad13,1\t16.7.2";
        public const string BtIPhone = "iPhone de Marie\tBTHENUM\\{0000110E}_LOCALMFG&004C\\7&1A2B&0&A4C3F0112233\tBluetooth\tOK";

        public static string Beside(string folder, string file)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder, file);
        }

        /// <summary>The device stand-in's list: link, UDID, DeviceName, ProductType, ProductVersion.</summary>
        public static void WriteDevices(params string[] lines)
        {
            File.WriteAllLines(Beside("native", "devices.tsv"), lines);
        }

        /// <summary>The WMI stand-in's Win32_PnPEntity objects: Name, DeviceID, PNPClass, Status.</summary>
        public static void WriteEntities(params string[] lines)
        {
            File.WriteAllLines(Beside("wmi", "Win32_PnPEntity.tsv"),
                new[] { "Name\tDeviceID\tPNPClass\tStatus" }.Concat(lines));
        }

        public static T Get<T>(object o, string field)
        {
            return (T)o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        public static void Call(object o, string method, params object[] args)
        {
            o.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args);
        }

        /// <summary>Clicks the button with this text, as the user would, on a form that is not shown.</summary>
        public static void Click(Control root, string text)
        {
            Button b = Find(root, text);
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(b, new object[] { EventArgs.Empty });
        }

        private static Button Find(Control root, string text)
        {
            foreach (Control c in root.Controls)
            {
                if (c is Button b && b.Text == text) return b;
                Button inner = Find(c, text);
                if (inner != null) return inner;
            }
            return null;
        }

        public static void PumpUntil(Func<bool> done)
        {
            DateTime end = DateTime.Now.AddSeconds(20);
            while (!done())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }
    }

    /// <summary>The main window with its handle made but not shown, so no startup popup or update watch.</summary>
    internal sealed class OpenForm : IDisposable
    {
        public readonly MainForm Form = new MainForm();

        public OpenForm()
        {
            IntPtr handle = Form.Handle;
        }

        public string Status { get { return Support.Get<Label>(Form, "_lblStatus").Text; } }
        public IosDeviceInfo Current { get { return Support.Get<IosDeviceInfo>(Form, "_current"); } }

        public void Dispose()
        {
            Support.Get<System.Windows.Forms.Timer>(Form, "_scanTimer").Stop();
            Support.PumpUntil(() => Support.Get<int>(Form, "_scanBusy") == 0);
            Form.Dispose();
        }
    }
}
