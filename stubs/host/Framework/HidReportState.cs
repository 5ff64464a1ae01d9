// Stand-in for the framework core's joystick state record (the DirectInput joystick state the plug-in reads
// from a device and queues between threads): 128 buttons, 24 axes, four slider pairs and two POV hats.
// The plug-in's files name its members in three ways (Axis0.../AxisPair0.../Povs, axis0.../axisArray0...,
// and the DirectInput names lX.../rglSlider.../PovValues); they are one set of values, so the other
// names are properties over the same fields. POV values are hundredths of a degree, -1 when centred.
namespace Rewired {
    public class HidReportState {
        public readonly bool[] Buttons = new bool[128];
        public readonly int[] Povs = new int[] { -1, -1 };
        public readonly int[] AxisPair0 = new int[2];
        public readonly int[] AxisPair1 = new int[2];
        public readonly int[] AxisPair2 = new int[2];
        public readonly int[] AxisPair3 = new int[2];
        public int Axis0, Axis1, Axis2, Axis3, Axis4, Axis5, Axis6, Axis7, Axis8, Axis9, Axis10, Axis11, Axis12, Axis13, Axis14, Axis15, Axis16, Axis17, Axis18, Axis19, Axis20, Axis21, Axis22, Axis23;

        // the DirectInput names
        public int lX { get { return Axis0; } set { Axis0 = value; } }
        public int lY { get { return Axis1; } set { Axis1 = value; } }
        public int lZ { get { return Axis2; } set { Axis2 = value; } }
        public int lRx { get { return Axis3; } set { Axis3 = value; } }
        public int lRy { get { return Axis4; } set { Axis4 = value; } }
        public int lRz { get { return Axis5; } set { Axis5 = value; } }
        public int lVX { get { return Axis6; } set { Axis6 = value; } }
        public int lVY { get { return Axis7; } set { Axis7 = value; } }
        public int lVZ { get { return Axis8; } set { Axis8 = value; } }
        public int lVRx { get { return Axis9; } set { Axis9 = value; } }
        public int lVRy { get { return Axis10; } set { Axis10 = value; } }
        public int lVRz { get { return Axis11; } set { Axis11 = value; } }
        public int lAX { get { return Axis12; } set { Axis12 = value; } }
        public int lAY { get { return Axis13; } set { Axis13 = value; } }
        public int lAZ { get { return Axis14; } set { Axis14 = value; } }
        public int lARx { get { return Axis15; } set { Axis15 = value; } }
        public int lARy { get { return Axis16; } set { Axis16 = value; } }
        public int lARz { get { return Axis17; } set { Axis17 = value; } }
        public int lFX { get { return Axis18; } set { Axis18 = value; } }
        public int lFY { get { return Axis19; } set { Axis19 = value; } }
        public int lFZ { get { return Axis20; } set { Axis20 = value; } }
        public int lFRx { get { return Axis21; } set { Axis21 = value; } }
        public int lFRy { get { return Axis22; } set { Axis22 = value; } }
        public int lFRz { get { return Axis23; } set { Axis23 = value; } }
        public int[] rglSlider { get { return AxisPair0; } }
        public int[] rglVSlider { get { return AxisPair1; } }
        public int[] rglASlider { get { return AxisPair2; } }
        public int[] rglFSlider { get { return AxisPair3; } }
        public int[] PovValues { get { return Povs; } }

        // the lower-case names
        public int axis0 { get { return Axis0; } set { Axis0 = value; } }
        public int axis1 { get { return Axis1; } set { Axis1 = value; } }
        public int axis2 { get { return Axis2; } set { Axis2 = value; } }
        public int axis3 { get { return Axis3; } set { Axis3 = value; } }
        public int axis4 { get { return Axis4; } set { Axis4 = value; } }
        public int axis5 { get { return Axis5; } set { Axis5 = value; } }
        public int axis6 { get { return Axis6; } set { Axis6 = value; } }
        public int axis7 { get { return Axis7; } set { Axis7 = value; } }
        public int axis8 { get { return Axis8; } set { Axis8 = value; } }
        public int axis9 { get { return Axis9; } set { Axis9 = value; } }
        public int axis10 { get { return Axis10; } set { Axis10 = value; } }
        public int axis11 { get { return Axis11; } set { Axis11 = value; } }
        public int axis12 { get { return Axis12; } set { Axis12 = value; } }
        public int axis13 { get { return Axis13; } set { Axis13 = value; } }
        public int axis14 { get { return Axis14; } set { Axis14 = value; } }
        public int axis15 { get { return Axis15; } set { Axis15 = value; } }
        public int axis16 { get { return Axis16; } set { Axis16 = value; } }
        public int axis17 { get { return Axis17; } set { Axis17 = value; } }
        public int axis18 { get { return Axis18; } set { Axis18 = value; } }
        public int axis19 { get { return Axis19; } set { Axis19 = value; } }
        public int axis20 { get { return Axis20; } set { Axis20 = value; } }
        public int axis21 { get { return Axis21; } set { Axis21 = value; } }
        public int axis22 { get { return Axis22; } set { Axis22 = value; } }
        public int axis23 { get { return Axis23; } set { Axis23 = value; } }
        public bool[] buttons { get { return Buttons; } }
        public int[] axisArray0 { get { return AxisPair0; } }
        public int[] axisArray1 { get { return AxisPair1; } }
        public int[] axisArray3 { get { return AxisPair2; } }
        public int[] axisArray4 { get { return AxisPair3; } }
        public int[] axisArray2 { get { return Povs; } }

        public void ResetState() {
            System.Array.Clear(Buttons, 0, Buttons.Length);
            System.Array.Clear(AxisPair0, 0, AxisPair0.Length);
            System.Array.Clear(AxisPair1, 0, AxisPair1.Length);
            System.Array.Clear(AxisPair2, 0, AxisPair2.Length);
            System.Array.Clear(AxisPair3, 0, AxisPair3.Length);
            for (int i = 0; i < Povs.Length; i++) Povs[i] = -1;
            Axis0 = 0; Axis1 = 0; Axis2 = 0; Axis3 = 0; Axis4 = 0; Axis5 = 0; Axis6 = 0; Axis7 = 0; Axis8 = 0; Axis9 = 0; Axis10 = 0; Axis11 = 0; Axis12 = 0; Axis13 = 0; Axis14 = 0; Axis15 = 0; Axis16 = 0; Axis17 = 0; Axis18 = 0; Axis19 = 0; Axis20 = 0; Axis21 = 0; Axis22 = 0; Axis23 = 0;
        }

        public void CopyFrom(HidReportState other) {
            System.Array.Copy(other.Buttons, Buttons, Buttons.Length);
            System.Array.Copy(other.Povs, Povs, Povs.Length);
            System.Array.Copy(other.AxisPair0, AxisPair0, AxisPair0.Length);
            System.Array.Copy(other.AxisPair1, AxisPair1, AxisPair1.Length);
            System.Array.Copy(other.AxisPair2, AxisPair2, AxisPair2.Length);
            System.Array.Copy(other.AxisPair3, AxisPair3, AxisPair3.Length);
            Axis0 = other.Axis0;
            Axis1 = other.Axis1;
            Axis2 = other.Axis2;
            Axis3 = other.Axis3;
            Axis4 = other.Axis4;
            Axis5 = other.Axis5;
            Axis6 = other.Axis6;
            Axis7 = other.Axis7;
            Axis8 = other.Axis8;
            Axis9 = other.Axis9;
            Axis10 = other.Axis10;
            Axis11 = other.Axis11;
            Axis12 = other.Axis12;
            Axis13 = other.Axis13;
            Axis14 = other.Axis14;
            Axis15 = other.Axis15;
            Axis16 = other.Axis16;
            Axis17 = other.Axis17;
            Axis18 = other.Axis18;
            Axis19 = other.Axis19;
            Axis20 = other.Axis20;
            Axis21 = other.Axis21;
            Axis22 = other.Axis22;
            Axis23 = other.Axis23;
        }
    }
}
