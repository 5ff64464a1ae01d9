/*
 * Declares two delegate types that take no arguments and return nothing.
 */
using System;
using System.Runtime.InteropServices;

#pragma warning disable 1591

internal delegate void NoArgumentCallback();

internal delegate void NoArgumentAction();

#pragma warning restore 1591
