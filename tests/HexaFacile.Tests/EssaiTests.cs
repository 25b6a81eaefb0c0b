/*
 * Runs the program's "--essai" mode without a window and reads report.txt. The lines after the
 * first, up to the one starting "Disques vus", must number exactly 19 and each start with "OK".
 */
namespace HexaFacile.Tests;

public class EssaiTests
{
    [Fact]
    public void Essai_sans_fenetre_ecrit_un_rapport_sans_faute_avant_la_liste_des_disques()
    {
        string dossier = Directory.CreateTempSubdirectory("hexa-essai").FullName;
        Program.Main(new[] { "--essai", dossier });
        var lignes = File.ReadAllLines(Path.Combine(dossier, "rapport.txt"));
        var verifications = lignes.Skip(1).TakeWhile(l => !l.StartsWith("Disques vus")).ToList();
        Assert.Equal(19, verifications.Count);
        Assert.All(verifications, l => Assert.StartsWith("OK", l));
        Directory.Delete(dossier, true);
    }
}
