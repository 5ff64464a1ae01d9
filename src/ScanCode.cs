/// <summary>
/// Codes 0 through 16 and 64 through 68, each named after its own value; values 17 through 63 have
/// no named member.
/// </summary>
internal enum ScanCode {
    Code0 = 0,
    Code1 = 1,
    Code2 = 2,
    Code3 = 3,
    Code4 = 4,
    Code5 = 5,
    Code6 = 6,
    Code7 = 7,
    Code8 = 8,
    Code9 = 9,
    Code10 = 10,
    Code11 = 11,
    Code12 = 12,
    Code13 = 13,
    Code14 = 14,
    Code15 = 15,
    Code16 = 16,

    Code64 = 64,
    Code65 = 65,
    Code66 = 66,
    Code67 = 67,
    Code68 = 68,
}
