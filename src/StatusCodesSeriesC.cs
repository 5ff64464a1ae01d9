/// <summary>
/// Holds a third group of integer status codes: a base code and seventeen distinct items, each
/// above the base and above every code in the other two series. SeriesCItemPapa is declared
/// internal rather than public, but inside this internal class both are reachable only within the
/// same assembly, so access is identical.
/// </summary>
internal class StatusCodesSeriesC {
    public const int SeriesCBaseCode = 201326592;
    public const int SeriesCItemAlpha = 201359873;
    public const int SeriesCItemBravo = 201392642;
    public const int SeriesCItemCharlie = 201344006;
    public const int SeriesCItemDelta = 201377004;
    public const int SeriesCItemEcho = 201344008;
    public const int SeriesCItemFoxtrot = 201344254;
    public const int SeriesCItemGolf = 201376996;
    public const int SeriesCItemHotel = 201344252;
    public const int SeriesCItemIndia = 201327617;
    public const int SeriesCItemJuliet = 201327620;
    public const int SeriesCItemKilo = 201409768;
    public const int SeriesCItemLima = 201327619;
    public const int SeriesCItemMike = 201409760;
    public const int SeriesCItemNovember = 201327869;
    public const int SeriesCItemOscar = 201344007;
    internal const int SeriesCItemPapa = 201327618;
    public const int SeriesCItemQuebec = 201327621;
}
