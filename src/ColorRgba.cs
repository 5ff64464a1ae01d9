/// <summary>
/// Stores four integer channels and renders them as colon-separated text, for example
/// 255:0:128:255.
/// </summary>
internal struct ColorRgba : IChunkKey
{
    private int red;
    private int green;
    private int blue;
    private int alpha;

    public override string ToString()
    {
        string text = $"{red}:{green}:{blue}:{alpha}";
        return text;
    }
}
