/*
 * Tests for Format's helpers: LireNombre reads decimal, 0x-prefixed, h-suffixed or bare hex text
 * and refuses empty, malformed or too-large input, LireHexa turns spaced hex digits into bytes or
 * null, and Nombre and Taille print French-formatted counts and sizes.
 */
namespace HexaFacile.Tests;

public class FormatTests
{
    [Theory]
    [InlineData("512", 512)]
    [InlineData(" 0x1BE ", 0x1BE)]
    [InlineData("7E00h", 0x7E00)]
    [InlineData("1BE", 0x1BE)]
    public void LireNombre_decimal_et_hexadecimal(string texte, long attendu)
    {
        Assert.True(Format.LireNombre(texte, out long n));
        Assert.Equal(attendu, n);
    }

    [Theory]
    [InlineData("")]
    [InlineData("zz")]
    [InlineData("0x")]
    [InlineData("99999999999999999999")]
    [InlineData("0xFFFFFFFFFFFFFFFF")]
    public void LireNombre_refuse_ce_qui_n_est_pas_un_nombre(string texte)
        => Assert.False(Format.LireNombre(texte, out _));

    [Fact]
    public void LireHexa_octets_ou_null()
    {
        Assert.Equal(new byte[] { 0xDE, 0xAD, 0xBE, 0xEF }, Format.LireHexa(" de ad\nbe ef "));
        Assert.Null(Format.LireHexa(""));
        // An odd digit count or a 0x prefix yields null.
        Assert.Null(Format.LireHexa("ABC"));
        Assert.Null(Format.LireHexa("0x55"));
    }

    [Fact]
    public void Taille_en_unites_francaises()
    {
        // The separator is read from the culture because its space character varies by platform.
        string g = Format.Fr.NumberFormat.NumberGroupSeparator;
        Assert.Equal("300" + g + "000", Format.Nombre(300_000));
        Assert.Equal("1" + g + "023 octets", Format.Taille(1023));
        // 5000 / 1024 ≈ 4.88, shown to one decimal as 4,9.
        Assert.Equal("4,9 Ko", Format.Taille(5000));
        // 3 << 19 = 1 572 864 = 1.5 × 1 048 576.
        Assert.Equal("1,5 Mo", Format.Taille(3 << 19));
        Assert.Equal("5 To", Format.Taille(5L << 40));
    }
}
