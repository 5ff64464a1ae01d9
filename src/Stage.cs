/// <summary>
/// Stages numbered 1 to 8, so default(Stage), which is zero, matches no named member.
/// </summary>
internal enum Stage {
    Stage1 = 1,
    Stage2 = 2,
    Stage3 = 3,
    Stage4 = 4,
    Stage5 = 5,
    Stage6 = 6,
    Stage7 = 7,
    Stage8 = 8,
}
