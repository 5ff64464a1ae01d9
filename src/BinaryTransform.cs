/// <summary>
/// Function type that maps two inputs to a result; its in and out variance lets compatible delegate
/// types convert.
/// </summary>
internal delegate TResult BinaryTransform<in T1, in T2, out TResult>(T1 paramT1, T2 paramT2);
