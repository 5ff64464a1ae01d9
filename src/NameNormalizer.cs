/// <summary>
/// Maps raw values to simpler forms: a path to the text after its last backslash, and a number to a
/// TriStateMode.
/// </summary>
internal static class NameNormalizer {

    public static string GetFileName(string input) {
        if(input == null) return string.Empty;
        if(input == string.Empty) return input;
        var idx = input.LastIndexOf('\\');
        if(idx < 0) return input; // not a path
        // A path ending in a backslash is returned whole; dir\app.exe gives app.exe.
        if(idx >= input.Length - 1) return input; // ends with delimiter
        return input.Substring(idx + 1);
    }

    public static TriStateMode GetWindowsVersion(uint value) {
        switch(value) {
            case 8:
                return TriStateMode.On;
            case 7:
                return TriStateMode.Auto;
            default:
                return TriStateMode.Off;
        }
    }
}
