/// <summary>
/// Pack = 2 caps field alignment at two bytes; reordering or resizing fields shifts native offsets.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 2)]
internal struct PackedRecord
{
	public QEIeeTFOauqtpVbNxLLdPKDKTnqJ Header;

	public char Marker;

	public ItDGaUMantUEaIIHBHYpiKlaJCg Payload;

	public VZTVcbPRbbcPGMTCNnCOFdkTiEu Footer;

	public byte Flags;
}
