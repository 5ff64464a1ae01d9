using System;

internal class BlockTable {
	private FileSearchData[] blocks;

	internal int StateSize;

	internal int BlockSize;
	public int FirstValue;
	public int SecondValue;
	public int ThirdValue;
	public int FourthValue;
	internal int FifthValue;

	internal int SixthValue;
	internal IntPtr Handle;

	/// <summary>
	/// Records the byte sizes of State and of the FileNameBuffer type so that a saved State carries
	/// them; sizeof on these struct types needs an unsafe context.
	/// </summary>
	public BlockTable() {
		unsafe {
			StateSize = sizeof(State);
			BlockSize = sizeof(FileSearchData.FileNameBuffer);
		}
	}

	public FileSearchData[] Blocks { get { return blocks; } private set {
		blocks = value;
	} }

	/// <summary>
	/// Only the two size fields are set; every other field, Handle included, keeps its default of
	/// zero.
	/// </summary>
	internal static State CreateState() {
		unsafe {
			return new BlockTable.State() {
				StateSize = sizeof(State),
				BlockSize = sizeof(FileSearchData.FileNameBuffer)
			};
		}
	}

	internal void ResetState(ref State w) {
	}

	/// <summary>
	/// Copies each field into the caller's struct through the reference, so the caller's own
	/// variable receives the values.
	/// </summary>
	internal void SaveState(ref State w) {
		w.StateSize = StateSize;

		w.BlockSize = BlockSize;
		w.FirstValue = FirstValue;
		w.SecondValue = SecondValue;
		w.ThirdValue = ThirdValue;
		w.FourthValue = FourthValue;
		w.FifthValue = FifthValue;

		w.SixthValue = SixthValue;
		w.Handle = Handle;
	}

	internal struct State {
		public int StateSize;

		public int BlockSize;
		public int FirstValue;
		public int SecondValue;
		public int ThirdValue;
		public int FourthValue;
		public int FifthValue;

		public int SixthValue;
		public IntPtr Handle;
	}
}
