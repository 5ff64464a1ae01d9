/// <summary>
/// Holds a fixed set of integer status codes as compile-time constants: a base code plus twenty-six
/// items, Alpha through Zulu, with no methods or state. Every item is above the base and below the
/// lowest code in StatusCodesSeriesB, and no two items are equal, so all can serve as case labels
/// in one switch. Callers get these literal values built in when compiled, so changing one means
/// rebuilding code that reads it.
/// </summary>
internal class StatusCodesSeriesA {
    public const int SeriesABaseCode = 50331648;
    public const int SeriesAItemAlpha = 50614789;
    public const int SeriesAItemBravo = 50416134;
    public const int SeriesAItemCharlie = 50565635;
    public const int SeriesAItemDelta = 50463236;
    public const int SeriesAItemEcho = 50366977;
    public const int SeriesAItemFoxtrot = 50397698;
    public const int SeriesAItemGolf = 50414824;
    public const int SeriesAItemHotel = 50840812;
    public const int SeriesAItemIndia = 50355205;
    public const int SeriesAItemJuliet = 50349310;
    public const int SeriesAItemKilo = 50384100;
    public const int SeriesAItemLima = 50355204;
    public const int SeriesAItemMike = 50582752;
    public const int SeriesAItemNovember = 50334722;
    public const int SeriesAItemOscar = 50414816;
    public const int SeriesAItemPapa = 50351110;
    public const int SeriesAItemQuebec = 50384108;
    public const int SeriesAItemRomeo = 50480356;
    public const int SeriesAItemSierra = 50351111;
    public const int SeriesAItemTango = 50334721;
    public const int SeriesAItemUniform = 50480364;
    public const int SeriesAItemVictor = 50349308;
    public const int SeriesAItemWhiskey = 50332925;
    public const int SeriesAItemXray = 50840804;
    public const int SeriesAItemYankee = 50334723;
    public const int SeriesAItemZulu = 50349569;
}
