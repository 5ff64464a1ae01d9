using Xunit;

public class OtherTests
{
    [Fact]
    public void XInputSetStateReachesThePadInItsSlotWhileItIsConnected()
    {
        StandIn.DeviceFile.Load("data/other-xinput.txt");
        ProcessPhase saved = XInputOverrides.DllVersion;
        try {
            XInputOverrides.DllVersion = ProcessPhase.Dll1_4;
            VersionPair vibration = new VersionPair { LeftMotorSpeed = 30000, RightMotorSpeed = 12000 };
            Assert.Equal(0, XInputNative.SetState(0, vibration));
            int left, right; // the speeds the call passed reached the pad
            Assert.True(StandIn.XInputVibration.Received(0, out left, out right));
            Assert.Equal((30000, 12000), (left, right));
            Assert.Equal(1167, XInputNative.SetState(1, vibration)); // ERROR_DEVICE_NOT_CONNECTED
            StandIn.DeviceFile.SetFrame(3);
            Assert.Equal(1167, XInputNative.SetState(0, vibration));
            // no library selected: nothing is called and 0 comes back
            XInputOverrides.DllVersion = ProcessPhase.None;
            Assert.Equal(0, XInputNative.SetState(1, vibration));
        } finally {
            XInputOverrides.DllVersion = saved;
        }
    }

    [Fact]
    public void XInputEnableStopsThePadAndSendsItTheLastSpeedsAskedOnEnable()
    {
        StandIn.DeviceFile.Load("data/other-xinput.txt");
        ProcessPhase saved = XInputOverrides.DllVersion;
        try {
            XInputOverrides.DllVersion = ProcessPhase.Dll1_3;
            XInputNative.SetState(0, new VersionPair { LeftMotorSpeed = 30000, RightMotorSpeed = 12000 });
            XInputNative.Enable(new RawInputRegistration { Value = 0 });
            int left, right; // disabled: the pad stops
            Assert.True(StandIn.XInputVibration.Received(0, out left, out right));
            Assert.Equal((0, 0), (left, right));
            Assert.Equal(0, XInputNative.SetState(0, new VersionPair { LeftMotorSpeed = 20000, RightMotorSpeed = 5000 }));
            StandIn.XInputVibration.Received(0, out left, out right);
            Assert.Equal((0, 0), (left, right));
            XInputNative.Enable(new RawInputRegistration { Value = 1 });
            StandIn.XInputVibration.Received(0, out left, out right);
            Assert.Equal((20000, 5000), (left, right));
        } finally {
            XInputNative.Enable(new RawInputRegistration { Value = 1 });
            XInputOverrides.DllVersion = saved;
        }
    }
}
