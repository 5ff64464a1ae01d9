/// <summary>
/// Two call modes: Synchronous (0) and Asynchronous (1).
/// </summary>
internal enum InvocationMode
{
  Synchronous,
  Asynchronous,
}
