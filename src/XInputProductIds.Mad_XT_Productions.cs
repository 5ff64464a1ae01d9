/// <summary>
/// Defines five classes of int constants, StatusBlock24, 26, 1C, 25 and 23, and in each one every
/// constant's top byte equals the hex suffix of the class name. Code01 of each class is that byte
/// followed by three zero bytes, and the other constants add a low 24-bit part. Many low parts
/// recur from class to class, such as 0x008201 and 0x004601. Code06 of StatusBlock24 and Code07 of
/// StatusBlock26 therefore differ only in their top byte.
/// </summary>
internal class StatusBlock24 {
	/// <summary>
	/// The trailing comments give the value in decimal: 0x24000000 is 36 × 16,777,216 = 603979776.
	/// </summary>
	public const int Code01 = 0x24000000; // 603979776
	/// <summary>
	/// A code is the block base plus its low part: 0x24000000 + 0x034204 = 0x24034204, and in
	/// decimal 603979776 + 213508 = 604193284.
	/// </summary>
	public const int Code02 = 0x24034204; // 604193284
	public const int Code03 = 0x24024206; // 604127750
	public const int Code04 = 0x24018203; // 604078595
	public const int Code05 = 0x2402C205; // 604160517
	public const int Code06 = 0x24008201; // 604013057
	public const int Code07 = 0x24010202; // 604045826
	public const int Code08 = 0x24000402; // 603980802
	public const int Code09 = 0x240044FC; // 603997436
	public const int Code10 = 0x24000401; // 603980801
	public const int Code11 = 0x24004405; // 603997189
	public const int Code12 = 0x24000403; // 603980803
	public const int Code13 = 0x240044FE; // 603997438
	public const int Code14 = 0x24000404; // 603980804
	public const int Code15 = 0x240004FD; // 603981053
	/// <summary>
	/// Declaration order is not numeric order: Code15 (0x240004FD) is smaller than Code11
	/// (0x24004405), so nothing can rely on a constant's position.
	/// </summary>
	public const int Code16 = 0x24004601; // 603997697
}

/// <summary>
/// Uses the same sixteen low parts as StatusBlock24 under top byte 0x26, in a different order:
/// Code02 here is 0x26018203, matching StatusBlock24's Code04 at 0x24018203.
/// </summary>
internal class StatusBlock26 {
	public const int Code01 = 0x26000000; // 637534208
	public const int Code02 = 0x26018203; // 637633027
	public const int Code03 = 0x26010202; // 637600258
	public const int Code04 = 0x26024206; // 637682182
	public const int Code05 = 0x2602C205; // 637714949
	public const int Code06 = 0x26034204; // 637747716
	public const int Code07 = 0x26008201; // 637567489
	public const int Code08 = 0x260044FC; // 637551868
	public const int Code09 = 0x26000404; // 637535236
	public const int Code10 = 0x26004405; // 637551621
	public const int Code11 = 0x26000403; // 637535235
	public const int Code12 = 0x26000402; // 637535234
	public const int Code13 = 0x26000401; // 637535233
	public const int Code14 = 0x260044FE; // 637551870
	public const int Code15 = 0x260004FD; // 637535485
	public const int Code16 = 0x26004601; // 637552129
}

/// <summary>
/// Unlike StatusBlock24 and 26, this block has low parts such as 0x0444E8, 0x00C4EC and 0x0144E0,
/// and its Code03 uses 0x044203.
/// </summary>
internal class StatusBlock1C {
	public const int Code01 = 0x1C000000; // 469762048
	public const int Code02 = 0x1C010202; // 469828098
	public const int Code03 = 0x1C044203; // 470041091
	public const int Code04 = 0x1C008201; // 469795329
	public const int Code05 = 0x1C000403; // 469763075
	public const int Code06 = 0x1C0444E8; // 470041832
	public const int Code07 = 0x1C0044FC; // 469779708
	public const int Code08 = 0x1C00C4EC; // 469812460
	public const int Code09 = 0x1C0144E8; // 469845224
	public const int Code10 = 0x1C0004FD; // 469763325
	public const int Code11 = 0x1C000402; // 469763074
	public const int Code12 = 0x1C000405; // 469763077
	public const int Code13 = 0x1C004406; // 469779462
	public const int Code14 = 0x1C000401; // 469763073
	public const int Code15 = 0x1C000404; // 469763076
	public const int Code16 = 0x1C0044FE; // 469779710
	public const int Code17 = 0x1C00C4E4; // 469812452
	public const int Code18 = 0x1C0144E0; // 469845216
	public const int Code19 = 0x1C004601; // 469779969
}

/// <summary>
/// Holds the same sixteen low parts as StatusBlock24: for example, Code02 here is 0x2502C205, and
/// StatusBlock24's Code05 is 0x2402C205.
/// </summary>
internal class StatusBlock25 {
	public const int Code01 = 0x25000000; // 620756992
	public const int Code02 = 0x2502C205; // 620937733
	public const int Code03 = 0x25018203; // 620855811
	public const int Code04 = 0x25034204; // 620970500
	public const int Code05 = 0x25010202; // 620823042
	public const int Code06 = 0x25008201; // 620790273
	public const int Code07 = 0x25024206; // 620904966
	public const int Code08 = 0x250044FC; // 620774652
	public const int Code09 = 0x25000404; // 620758020
	public const int Code10 = 0x250004FD; // 620758269
	public const int Code11 = 0x25000402; // 620758018
	public const int Code12 = 0x25004405; // 620774405
	public const int Code13 = 0x25000403; // 620758019
	public const int Code14 = 0x250044FE; // 620774654
	public const int Code15 = 0x25000401; // 620758017
	public const int Code16 = 0x25004601; // 620774913
}

/// <summary>
/// Fourteen codes; Code05 has low part 0x024204, which no other class in this file uses.
/// </summary>
internal class StatusBlock23 {
	public const int Code01 = 0x23000000; // 587202560
	public const int Code02 = 0x23008201; // 587235841
	public const int Code03 = 0x23018203; // 587301379
	public const int Code04 = 0x23010202; // 587268610
	public const int Code05 = 0x23024204; // 587350532
	public const int Code06 = 0x23000404; // 587203588
	public const int Code07 = 0x23000401; // 587203585
	public const int Code08 = 0x230044FE; // 587220222
	public const int Code09 = 0x23000402; // 587203586
	public const int Code10 = 0x230004FD; // 587203837
	public const int Code11 = 0x23004405; // 587219973
	public const int Code12 = 0x23000403; // 587203587
	public const int Code13 = 0x230044FC; // 587220220
	public const int Code14 = 0x23004601; // 587220481
}
