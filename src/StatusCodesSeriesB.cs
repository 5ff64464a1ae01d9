/// <summary>
/// Defines a second group of integer status codes as constants: a base code and twenty-five items,
/// Alpha through Yankee. Each item lies above this base and below the base of StatusCodesSeriesC,
/// and every value here is above all of StatusCodesSeriesA, so codes from the three groups never
/// overlap. All item values differ, keeping them usable together as switch labels, and any new
/// value must avoid those already taken.
/// </summary>
internal class StatusCodesSeriesB {
    public const int SeriesBBaseCode = 167772160;
    public const int SeriesBItemAlpha = 167903745;
    public const int SeriesBItemBravo = 167821827;
    public const int SeriesBItemCharlie = 167838210;
    public const int SeriesBItemDelta = 167920868;
    public const int SeriesBItemEcho = 167789577;
    public const int SeriesBItemFoxtrot = 167773186;
    public const int SeriesBItemGolf = 167773437;
    public const int SeriesBItemHotel = 167789578;
    public const int SeriesBItemIndia = 167855328;
    public const int SeriesBItemJuliet = 168281324;
    public const int SeriesBItemKilo = 168281312;
    public const int SeriesBItemLima = 167789575;
    public const int SeriesBItemMike = 167789820;
    public const int SeriesBItemNovember = 168281316;
    public const int SeriesBItemOscar = 167773185;
    public const int SeriesBItemPapa = 167773189;
    public const int SeriesBItemQuebec = 167855336;
    public const int SeriesBItemRomeo = 167773188;
    public const int SeriesBItemSierra = 167920876;
    public const int SeriesBItemTango = 167789574;
    public const int SeriesBItemUniform = 167773187;
    public const int SeriesBItemVictor = 167789576;
    public const int SeriesBItemWhiskey = 167789822;
    public const int SeriesBItemXray = 168281320;
    public const int SeriesBItemYankee = 167790081;
}
