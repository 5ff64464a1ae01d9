/// <summary>
/// Feature levels whose numeric values rise with each level, so integer comparison orders them.
/// </summary>
internal enum FeatureLevel : int {
	Level_9_1 = 37120,
	Level_9_2 = 37376,
	Level_9_3 = 37632,
	Level_10_0 = 40960,
	Level_10_1 = 41216,
	Level_11_0 = 45056,
	Level_11_1 = 45312,
};
