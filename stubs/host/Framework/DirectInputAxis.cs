// Stand-in for the framework core's DirectInput axis ids (Platforms.DirectInputAxis): 1 to 32, as the
// plug-in casts them.
namespace Rewired.Platforms {
    public enum DirectInputAxis {
        None = 0,
        X = 1, Y = 2, Z = 3, RotationX = 4, RotationY = 5, RotationZ = 6, Slider0 = 7, Slider1 = 8,
        VelocityX = 9, VelocityY = 10, VelocityZ = 11, AngularVelocityX = 12, AngularVelocityY = 13, AngularVelocityZ = 14,
        VelocitySlider0 = 15, VelocitySlider1 = 16,
        AccelerationX = 17, AccelerationY = 18, AccelerationZ = 19, AngularAccelerationX = 20, AngularAccelerationY = 21,
        AngularAccelerationZ = 22, AccelerationSlider0 = 23, AccelerationSlider1 = 24,
        ForceX = 25, ForceY = 26, ForceZ = 27, TorqueX = 28, TorqueY = 29, TorqueZ = 30, ForceSlider0 = 31, ForceSlider1 = 32,
    }
}
