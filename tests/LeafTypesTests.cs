using Xunit;

public class LeafTypesTests
{
    [Fact]
    public void LeafTypesLoadFromTheBuiltLibrary()
    {
        Assert.NotNull(typeof(InputSourceKind).Assembly.GetType("DirectInputConstants"));
    }
}
