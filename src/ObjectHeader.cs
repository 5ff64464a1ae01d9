/*
 * Sequential layout keeps the three int fields ahead of the payload, in declaration order, for
 * native marshaling.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
internal struct ObjectHeader {
	public int HeaderKind;

	public int HeaderOffset;

	public int HeaderSize;

	public kXrmysxdaVCQTeDcrwcHhGDwPyiC Payload;
}
