/*
 * Copies a header source's index, offset and length, and renders index and offset as hexadecimal
 * text.
 */
using System;
using System.IO.Compression;

internal class ChannelHeader
{
        /// <summary>
        /// X4 pads to at least four uppercase digits, so Index 26 yields "0x001A".
        /// </summary>
        internal ChannelHeader(HeaderSource w) { Index = w.Index; Offset = w.Offset; Length = w.Length; IndexHex = "0x" + w.Index.ToString("X4"); OffsetHex = "0x" + w.Offset.ToString("X4");}
        public int Index { get; private set; }
        public int Offset { get; private set; }
        public int Length { get; private set; }
        public string IndexHex { get; set; }
        public string OffsetHex { get; set; }
}
