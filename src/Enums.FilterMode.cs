using System;


internal enum FilterMode : int {
	Default = 0,
	NoFiltering = 1,
	CustomFiltering = 2
}
