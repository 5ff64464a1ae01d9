/// <summary>
/// Combines two inputs into one result, with variance allowing broader delegate assignment.
/// </summary>
internal delegate TResult ResultSelector<in T1, in T2, out TResult>(T1 paramT1, T2 paramT2);
