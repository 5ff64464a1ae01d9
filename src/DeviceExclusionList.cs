using System;

/// <summary>
/// HID devices that Raw Input does not serve well and that are read through their HID device file
/// instead: matched by product GUID, or by product or Bluetooth name. No list entries are known from
/// the code, so the lists start empty.
/// </summary>
internal static class DeviceExclusionList
{
    private static readonly Guid[] productGuids = new Guid[0];
    private static readonly string[] names = new string[0];

    public static bool Contains(Guid productGuid, string productName, string bluetoothName)
    {
        if (Array.IndexOf(productGuids, productGuid) >= 0)
        {
            return true;
        }
        for (int i = 0; i < names.Length; i++)
        {
            if (string.Equals(names[i], productName, StringComparison.OrdinalIgnoreCase) || string.Equals(names[i], bluetoothName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }
}
