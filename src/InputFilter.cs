/// <summary>
/// Input categories, where All is zero and the others each select one category.
/// </summary>
internal enum InputFilter : int {
	All = 0,
	Device = 1,
	Pointer = 2,
	Keyboard = 3,
	GameControl = 4,
};
