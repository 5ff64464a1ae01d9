/// <summary>
/// Eight levels, Level0 to Level7, whose integer values equal their suffixes.
/// </summary>
internal enum ScanLevel {
	Level0,
	Level1,
	Level2,
	Level3,
	Level4,
	Level5,
	Level6,
	Level7
}
