using UnityEngine;
using System;
using System.Collections;
using Rewired;

/// <summary>
/// Members combine with bitwise OR, and ReadWrite is Read | Write (1 | 2 = 3). All is 255, so it
/// covers the low eight bits only, and Hidden (512) and later values sit above it.
/// </summary>
[Flags]
internal enum ChannelOptions { None = 0, Read = 1, Write = 2, ReadWrite = 3, Execute = 4, Append = 5, All = 255, Hidden = 512, SystemFile = 1024, Archive = 2048, Temporary = 4096, Indexed = 8192, Encrypted = 16384, Virtual = 32768, Default = 0 }
/// <summary>
/// Sequential layout keeps the fields in declaration order: Tag first, then Offset, Length and
/// Checksum.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)] internal struct EntryHeader { public HandleInfo Tag; public int Offset, Length, Checksum; }
/// <summary>
/// Disabled is zero, so it marks only the absence of Enabled; test for Enabled to tell the two
/// apart.
/// </summary>
[Flags]
internal enum ToggleOptions { Enabled = 1, Disabled = 0 }
[Flags]
internal enum ViewOptions { Readable = 1, Writable = 2, Seekable = 4, Shared = 8, Locked = 256, Dirty = 512, Pinned = 1024, Compressed = 2048, Cached = 4096, Synchronized = 8192, Detached = 16384, Virtual = 32768, Reserved = 65536, Overlapped = 131072, Transient = 262144 }
internal enum LoadState { Idle = 0, Loading = 1, Loaded = 2 }
/// <summary>
/// Being const, these values are compiled into each caller, so changing one means rebuilding the
/// code that uses it.
/// </summary>
internal class ResultCodes { public const int Code00 = -16727551, Code01 = -16727550, Code02 = -16694783, Code03 = -16694782, Code04 = -16662015, Code05 = -16662014, Code06 = -16629247, Code07 = -16629246, Code08 = -16596479, Code09 = -16596478, Code10 = -16563711, Code11 = -16563710, Code12 = -16530943, Code13 = -16530942, Code14 = -16498175, Code15 = -16498174, Code16 = -16465407, Code17 = -16465406, Code18 = -16432639, Code19 = -16432638, Code20 = -16760319, Code21 = -16760318, Code22 = -16760317, Code23 = -16760316, Code24 = -16759295, Code25 = -16759294, Code26 = -16759293, Code27 = -16759292; }
/// <summary>
/// A call such as FindRecords(5) binds to the single-int overload, because C# prefers it over the
/// params form.
/// </summary>
internal interface ILookupService { bool Contains(string name); RecordInfo GetRecord(string name); System.Collections.Generic.IEnumerable<RecordInfo> FindRecords(); System.Collections.Generic.IEnumerable<RecordInfo> FindRecords(string name); System.Collections.Generic.IEnumerable<RecordInfo> FindRecords(int id, params int[] ids); System.Collections.Generic.IEnumerable<RecordInfo> FindRecords(int id); }
internal delegate void CompletionHandler();
