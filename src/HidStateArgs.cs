// Written for the build: the argument type of HidDevice3's element handlers (the project's own type, not
// in the first commit). No caller reads a member of it.
internal struct HidStateArgs {
}
