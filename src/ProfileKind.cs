/// <summary>
/// Enum of five consecutive values, zero through four.
/// </summary>
internal enum ProfileKind
{
    ProfileZero = 0,
    ProfileOne = 1,
    ProfileTwo = 2,
    ProfileThree = 3,
    ProfileFour = 4,
}
