// The argument type of HidDevice3's element handlers. No caller reads a member of it.
internal struct HidStateArgs {
}
