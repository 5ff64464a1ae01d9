using System;
using System.Runtime.InteropServices;
using Xunit;

public class HidTests
{
    static string Data(string name)
    {
        string dir = AppContext.BaseDirectory;
        while (!System.IO.Directory.Exists(System.IO.Path.Combine(dir, "tests", "data"))) dir = System.IO.Path.GetDirectoryName(dir);
        return System.IO.Path.Combine(dir, "tests", "data", name);
    }

    [Fact]
    public void Scratch()
    {
        StandIn.DeviceFile.Load(Data("hid-pad.txt"));
        var dev = new DeviceCapabilities2(@"\\?\HID#VID_046D&PID_C216#pad1", "inst", "desc", "maker", 0, 0, false, "");
        var joy = new HidJoystick(0, Level.Low, (IntPtr)1, dev);
        Assert.Equal(8, joy.ButtonCount);
        Assert.Equal(4, joy.AxisCount);
        Assert.Equal(1, joy.HatCount);
        byte[] report = { 0, 0x05, 0x02 | (200 << 4) & 0xf0, (200 >> 4) | (10 << 4) & 0xf0, (10 >> 4) | (128 << 4) & 0xf0, (128 >> 4) | (255 << 4) & 0xf0, 255 >> 4 };
        GCHandle h = GCHandle.Alloc(report, GCHandleType.Pinned);
        joy.UpdateValue(h.AddrOfPinnedObject(), report.Length, 1, report.Length, 1.0);
        h.Free();
        Console.WriteLine(string.Join(",", joy.ButtonStates) + " hat " + string.Join(",", joy.AxisValues) + " x " + ((AxisBindingSet)joy.Mapping).GetRawAxisValue(RawInputAxis.X, 0) + " y " + ((AxisBindingSet)joy.Mapping).GetRawAxisValue(RawInputAxis.Y, 0)+ " rz " + ((AxisBindingSet)joy.Mapping).GetRawAxisValue(RawInputAxis.RotationZ, 0) + " name " + joy.ProductName);
        joy.Dispose();
    }
}
