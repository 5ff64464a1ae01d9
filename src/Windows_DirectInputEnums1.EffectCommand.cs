using System;
using Rewired;

[Flags]
internal enum EffectCommand
{
	Reset = 1,
	StopAll = 2,
	Pause = 4,
	Continue = 8,
	SetActuatorsOn = 0x10,
	SetActuatorsOff = 0x20
}
