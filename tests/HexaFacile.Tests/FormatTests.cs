namespace HexaFacile.Tests;

public class FormatTests
{
    [Fact]
    public void Rien() => Assert.True(Format.LireNombre("1BE", out long n) && n == 0x1BE);
}
