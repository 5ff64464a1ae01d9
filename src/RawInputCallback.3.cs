/*
 * A callback given raw input index arrays, their count, and a data buffer with its size.
 */
using System;

internal delegate void RawInputCallback(IntPtr rawInputHeaderIndices, IntPtr rawInputDataIndices, uint indicesCount, IntPtr rawInputData, uint rawInputDataSize);
