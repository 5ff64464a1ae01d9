using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Xunit;

public class HidTests
{
    // the device the source would create for a device file id (found by the SetupAPI scan)
    static Device Open(string id)
    {
        var list = CapabilityCatalog.GetDeviceList();
        return CapabilityCatalog.FindDevice(list, PathUtility.NormalizePath(@"\\?\HID#" + id + "#{4d1e55b2-f16f-11cf-88cb-001111000030}"), StringComparison.OrdinalIgnoreCase);
    }

    // hands one input report to the joystick as the Raw Input source does (data, total size, count, length)
    static void Report(IJoystickDevice joystick, params byte[] report)
    {
        Reports(joystick, 1, report);
    }

    // count reports of equal length in one message (total size, count, length)
    static void Reports(IJoystickDevice joystick, int count, params byte[] reports)
    {
        GCHandle h = GCHandle.Alloc(reports, GCHandleType.Pinned);
        try { joystick.UpdateValue(h.AddrOfPinnedObject(), reports.Length, count, reports.Length / count, 0.0); }
        finally { h.Free(); }
    }

    [Fact]
    public void ValueArrayValuesAreUnpackedAcrossByteBoundaries()
    {
        StandIn.DeviceFile.Load("data/hid-parse.txt");
        using (HidJoystick joystick = new HidJoystick(0, Level.RawInput, IntPtr.Zero, Open("arr")))
        {
            Assert.Equal(3, joystick.AxisCount);
            // 100, 700, 1000 as three 10-bit values after the report id byte
            ulong bits = 100UL | 700UL << 10 | 1000UL << 20;
            Report(joystick, 0, (byte)bits, (byte)(bits >> 8), (byte)(bits >> 16), (byte)(bits >> 24));
            AxisBindingSet mapping = (AxisBindingSet)joystick.Mapping;
            Assert.Equal(Calibrated(100), mapping.GetRawAxisValue(RawInputAxis.X, 0));
            Assert.Equal(Calibrated(700), mapping.GetRawAxisValue(RawInputAxis.Other, 0));
            Assert.Equal(Calibrated(1000), mapping.GetRawAxisValue(RawInputAxis.Other, 1));
        }
    }

    [Fact]
    public void ASignedAxisWithTooNarrowALogicalRangeReachesBothEnds()
    {
        StandIn.DeviceFile.Load("data/hid-parse.txt");
        using (HidJoystick joystick = new HidJoystick(0, Level.RawInput, IntPtr.Zero, Open("narrow")))
        {
            AxisBindingSet mapping = (AxisBindingSet)joystick.Mapping;
            Report(joystick, 0, 0x7F); // 127, the largest signed byte
            Assert.Equal(65535, mapping.GetRawAxisValue(RawInputAxis.X, 0));
            Report(joystick, 0, 0x80); // -128
            Assert.Equal(-65535, mapping.GetRawAxisValue(RawInputAxis.X, 0));
        }
    }

    static int Calibrated(uint raw)
    {
        ScaledAxisItem item = new ScaledAxisItem(0, 1, 0x30, 0, 10, 0, 1023, 0, 1023, 0, 0, 0, false);
        item.rawValue = raw;
        return item.Value;
    }

    [Fact]
    public void ButtonsHatAndSignedAxisComeFromTheReport()
    {
        StandIn.DeviceFile.Load("data/hid-parse.txt");
        using (HidJoystick joystick = new HidJoystick(0, Level.RawInput, IntPtr.Zero, Open("pad1")))
        {
            Assert.Equal(new[] { -1 }, joystick.HatValues); // no report yet
            // report id 1; buttons 2 and 8; hat 3 (south-east), X 255, Y 0xC8 (-56 as a signed byte)
            Report(joystick, 1, 0x82, 0x03 | 0xF0, 0x80 | 0x0F, 0x0C);
            Assert.Equal(new[] { false, true, false, false, false, false, false, true }, joystick.ButtonStates);
            Assert.Equal(new[] { 13500 }, joystick.HatValues);
            AxisBindingSet mapping = (AxisBindingSet)joystick.Mapping;
            Assert.Equal(65535, mapping.GetRawAxisValue(RawInputAxis.X, 0));
            Assert.Equal(-28527, mapping.GetRawAxisValue(RawInputAxis.Y, 0));
            // hat 8 is outside 0..7: centered; buttons not in the report are released
            Report(joystick, 1, 0x01, 0x08, 0, 0);
            Assert.Equal(new[] { true, false, false, false, false, false, false, false }, joystick.ButtonStates);
            Assert.Equal(new[] { -1 }, joystick.HatValues);
        }
    }

    [Fact]
    public void EveryReportOfOneMessageIsRead()
    {
        StandIn.DeviceFile.Load("data/hid-parse.txt");
        using (HidJoystick joystick = new HidJoystick(0, Level.RawInput, IntPtr.Zero, Open("pad1")))
        {
            // two 5-byte reports in one message: button 1 and hat 2, then button 3 and hat 1
            Reports(joystick, 2, 1, 0x01, 0x02, 0, 0, 1, 0x04, 0x01, 0, 0);
            Assert.Equal(new[] { false, false, true, false, false, false, false, false }, joystick.ButtonStates);
            Assert.Equal(new[] { 4500 }, joystick.HatValues);
        }
    }

    [Fact]
    public void ReportsTheDeviceCannotParseDoNotSetValues()
    {
        StandIn.DeviceFile.Load("data/hid-parse.txt");
        using (HidJoystick joystick = new HidJoystick(0, Level.RawInput, IntPtr.Zero, Open("pad1")))
        {
            Report(joystick, 1, 0x01, 0x02, 0, 0);
            // another report id: this device's values are kept
            Report(joystick, 2, 0xFF, 0x07, 0xFF, 0xFF);
            Assert.Equal(new[] { true, false, false, false, false, false, false, false }, joystick.ButtonStates);
            Assert.Equal(new[] { 9000 }, joystick.HatValues);
            // shorter than the input report length: nothing of it is read (HidP_ refuses the report)
            Report(joystick, 1, 0xFF, 0x07);
            Assert.DoesNotContain(true, joystick.ButtonStates);
            Assert.Equal(new[] { -1 }, joystick.HatValues);
            // the next whole report is read again
            Report(joystick, 1, 0x04, 0x01, 0, 0);
            Assert.Equal(new[] { false, false, true, false, false, false, false, false }, joystick.ButtonStates);
            Assert.Equal(new[] { 4500 }, joystick.HatValues);
        }
    }

    [Fact]
    public void AJoystickIsAttachedUntilItsDeviceIsRemoved()
    {
        StandIn.DeviceFile.Load("data/hid-parse.txt");
        using (HidJoystick joystick = new HidJoystick(0, Level.RawInput, IntPtr.Zero, Open("pad1")))
        {
            Assert.True(joystick.IsAttached());
            StandIn.DeviceFile.SetFrame(5);
            Assert.False(joystick.IsAttached());
        }
    }

    [Fact]
    public void ReportsReadOnTheReaderThreadReachTheJoystickAtItsUpdate()
    {
        StandIn.DeviceFile.Load("data/hid-parse.txt");
        using (HidJoystick joystick = new HidJoystick(0, Level.Hid, IntPtr.Zero, Open("pad1")))
        {
            StandIn.DeviceFile.SetFrame(1);
            System.Diagnostics.Stopwatch waited = System.Diagnostics.Stopwatch.StartNew();
            while (!joystick.ButtonStates[2] && waited.ElapsedMilliseconds < 2000)
            {
                System.Threading.Thread.Sleep(5);
                joystick.Update(Rewired.UpdateLoopType.Update);
            }
            Assert.Equal(new[] { false, false, true, false, false, false, false, false }, joystick.ButtonStates);
            Assert.Equal(new[] { 4500 }, joystick.HatValues);
        }
    }

    [Fact]
    public void StartListsHidGamepadsReadsTheirReportsAndSendsVibration()
    {
        StandIn.DeviceFile.Load("data/hid-start.txt");
        StandIn.HidOutputReports.Clear();
        using (WindowsInputStart start = WindowsInputStart.Start())
        {
            IList<IJoystickDevice> joysticks = start.rawInput.GetJoysticks<IJoystickDevice>();
            // non-XInput joysticks keep their listing order
            Assert.Equal(new[] { "HID Gamepad", "Driver Gamepad" }, joysticks.Select(j => j.ProductName));
            IJoystickDevice pad = joysticks.First(j => j.ProductName == "HID Gamepad");
            IJoystickDevice drv = joysticks.First(j => j.ProductName == "Driver Gamepad");
            Assert.Equal(0x2341, pad.VendorId);
            Assert.Equal(0x8036, pad.ProductId);
            Assert.IsType<HidJoystick>(pad);
            Assert.IsType<HidJoystick2>(drv);

            StandIn.DeviceFile.SetFrame(1);
            Assert.Equal(new[] { true, false, false, false, false, false, false, true }, pad.ButtonStates);
            Assert.Equal(new[] { 9000 }, pad.HatValues);
            Assert.Equal(65535, ((AxisBindingSet)pad.Mapping).GetRawAxisValue(RawInputAxis.X, 0));
            Assert.Equal(new[] { false, true, false, false, false, false, false, false }, drv.ButtonStates);
            Assert.Equal(new[] { 18000 }, drv.HatValues);

            // a report shorter than the pad's report length: none of its pressed buttons reach the host
            StandIn.DeviceFile.SetFrame(2);
            Assert.DoesNotContain(true, pad.ButtonStates);

            drv.Driver.SetVibration(1, 1f);
            StandIn.HidOutputReport sent = StandIn.HidOutputReports.All().Single();
            Assert.Equal("drv", sent.DeviceId);
            Assert.Equal(new byte[] { 0, 0, 255 }, sent.Data);
        }
    }

    [Fact]
    public void ADeviceWithoutABusReportedDescriptionTakesTheRegistryDescription()
    {
        StandIn.DeviceFile.Load("data/hid-parse.txt");
        Assert.Equal("Plain HID Device", Open("plain").Description);
    }
}
