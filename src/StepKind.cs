/// <summary>
/// Nine step kinds valued zero to eight; Step0 is the default value.
/// </summary>
internal enum StepKind : int
{
    Step0 = 0,
    Step1 = 1,
    Step2 = 2,
    Step3 = 3,
    Step4 = 4,
    Step5 = 5,
    Step6 = 6,
    Step7 = 7,
    Step8 = 8,
}
