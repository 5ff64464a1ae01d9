/*
 * Report option bits that can be combined; None at zero sets neither.
 */
using System;

[Flags()]
internal enum ReportOptions : int {
	None = 0,
	WriteDirect = 1,
	IgnoreExpectedReportSize = 2,
}
