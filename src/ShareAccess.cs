/*
 * Share bits; Exclusive is zero, meaning neither read nor write sharing.
 */
using System;

[Flags()]
internal enum ShareAccess : int {
	Exclusive = 0,
	ShareRead = 1,
	ShareWrite = 2,
}
