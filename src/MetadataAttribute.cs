/*
 * An attribute storing label, description, order, object flags, category and priority as public
 * fields.
 */
using System;

internal sealed class MetadataAttribute : Attribute
{
	public string Label;

	public string Description;

	public int Order;

	public DeviceObjectFlags2 ObjectFlags;

	public MotionFlags Category;

	public int Priority;
}
