/*
 * Exercises Document against an in-memory source and real temporary files: on-demand block reads,
 * change, undo and redo, saving to a file or to a disk, copying a range with pending changes, and
 * unreadable sectors. Memoire counts its reads and writes. It can refuse writes or fail chosen
 * sectors, so a test can check how many source calls Document makes and what it does on
 * IOException. The 300,000 bytes are random but seeded, so every run sees the same content. Each
 * instance gets its own temporary folder, which Dispose deletes.
 */
namespace HexaFacile.Tests;

public class DocumentTests : IDisposable
{
    /// <summary>Contenu en mémoire ; en disque, lectures et écritures par secteurs entiers seulement.</summary>
    private sealed class Memoire(byte[] octets, bool disque) : ISource
    {
        /// <summary>
        /// Sector numbers (position / 512) whose reads throw IOException; clearing the set lets a
        /// later read succeed.
        /// </summary>
        public readonly HashSet<long> Illisibles = new();
        /// <summary>
        /// Lectures counts every Lire that passes the alignment check, including those that then
        /// throw. Ecritures counts only writes that succeed.
        /// </summary>
        public int Lectures, Ecritures;
        /// <summary>
        /// EcritureOuverte is true from PreparerEcriture until FinirEcriture, so a test can see
        /// that a failed save still closed the write.
        /// </summary>
        public bool RefuserEcriture, EcritureOuverte;
        public string Nom => "mémoire";
        public string Chemin => "";
        public long Longueur => octets.Length;
        public int TailleSecteur => 512;
        public bool EstDisque => disque;
        public bool EstVolume => false;

        private void Aligne(long pos, int n)
        {
            // In disk mode a position or length that is not a multiple of 512 throws. Document's
            // rounding is therefore checked. Example: the last 64 KiB block starts at 262,144 and
            // has 37,856 bytes left, which Document rounds up to 37,888, or 74 sectors.
            if (disque && (pos % 512 != 0 || n % 512 != 0)) throw new ArgumentException("non aligné");
        }

        public int Lire(long pos, Span<byte> dest)
        {
            Aligne(pos, dest.Length);
            Lectures++;
            // Checks every sector the span touches, from pos / 512 up to the one holding the last
            // byte. One bad sector fails the whole read, and Document then falls back to
            // sector-by-sector reads.
            for (long s = pos / 512; s * 512 < pos + dest.Length; s++)
                if (Illisibles.Contains(s)) throw new IOException("secteur illisible");
            // Reads past the end copy only the bytes that exist and leave the rest of dest as it
            // was. In the rounded last read above, 32 bytes are left that way.
            int n = (int)Math.Clamp(octets.Length - pos, 0, dest.Length);
            octets.AsSpan((int)pos, n).CopyTo(dest);
            return n;
        }

        public void PreparerEcriture() => EcritureOuverte = true;
        public void Ecrire(long pos, ReadOnlySpan<byte> d)
        {
            Aligne(pos, d.Length);
            if (RefuserEcriture) throw new IOException("écriture refusée");
            Ecritures++;
            // The write goes straight into the backing array, so later Lire calls see it. Disk
            // tests pass a clone so that orig stays the reference.
            d.CopyTo(octets.AsSpan((int)pos));
        }
        public void FinirEcriture() => EcritureOuverte = false;
        public void Dispose() { }
    }

    private readonly string dossier = Directory.CreateTempSubdirectory("hexa-document").FullName;
    private readonly byte[] orig = new byte[300_000];

    /// <summary>
    /// Seed 3 makes the content repeatable. 300,000 bytes span five 64 KiB blocks, the last one
    /// partial.
    /// </summary>
    public DocumentTests() => new Random(3).NextBytes(orig);

    public void Dispose() => Directory.Delete(dossier, true);

    private string Fichier()
    {
        // The file is rewritten from orig on every call, so saving into it never changes orig.
        string chemin = Path.Combine(dossier, "essai.bin");
        File.WriteAllBytes(chemin, orig);
        return chemin;
    }

    [Fact]
    public void Lit_a_la_demande_par_blocs()
    {
        var source = new Memoire(orig, false);
        using var doc = new Document(source);
        // 123,456 / 65,536 = 1, so both bytes come from block 1, and the single read asserted
        // below proves the second byte came from the cache.
        Assert.Equal(orig[123_456], doc.Octet(123_456));
        Assert.Equal(orig[123_457], doc.Octet(123_457));
        Assert.Equal(1, source.Lectures);
        Assert.Equal(-1, doc.Octet(300_000));
        Assert.Equal(-1, doc.Octet(-1));
        // 300,000 / 512 = 585.9, and the partial last sector counts, giving 586.
        Assert.Equal(586, doc.Secteurs);

        var plage = new byte[12];
        // 65,530 to 65,539 crosses the block edge at 65,536: 6 bytes come from block 0 and 4 from
        // block 1.
        doc.LirePlage(65_530, plage, 10);
        Assert.Equal(orig[65_530..65_540], plage[..10]);
        // Only 5 bytes exist from 299,995, so utiles is 5 and the other 7 of the 12 are cleared to
        // zero.
        doc.LirePlage(299_995, plage, 12);
        Assert.Equal(orig[299_995..].Concat(new byte[7]), plage);
    }

    [Fact]
    public void Changer_annuler_retablir_et_valeur_d_origine()
    {
        using var doc = new Document(new Memoire(orig, false));
        Assert.Equal(-1, doc.Annuler());
        // Both positions form one undo step. XOR 1 guarantees each value differs from the
        // original, so each becomes a pending change.
        doc.Changer(new[] { (10L, (byte)(orig[10] ^ 1)), (11L, (byte)(orig[11] ^ 1)) });
        doc.Changer(new[] { (500L, (byte)(orig[500] ^ 1)) });
        Assert.Equal(3, doc.Modifs.Count);
        Assert.True(doc.EstModifie(11));

        // Annuler gives the first position of the step it popped, here the lone 500.
        Assert.Equal(500, doc.Annuler());
        Assert.Equal(orig[500], doc.Octet(500));
        Assert.True(doc.PeutRetablir);
        Assert.Equal(500, doc.Retablir());
        Assert.Equal(orig[500] ^ 1, doc.Octet(500));

        // Putting back the original value at 10 stores -1, removing that entry (3 drops to 2).
        // This new step also empties the redo stack. Undoing it restores the earlier orig ^ 1.
        doc.Changer(new[] { (10L, orig[10]) });
        Assert.Equal(2, doc.Modifs.Count);
        Assert.False(doc.EstModifie(10));
        Assert.False(doc.PeutRetablir);
        Assert.Equal(10, doc.Annuler());
        Assert.Equal(orig[10] ^ 1, doc.Octet(10));
    }

    [Fact]
    public void Enregistrer_dans_un_fichier_y_compris_a_cheval_sur_deux_blocs()
    {
        string chemin = Fichier();
        using (var doc = new Document(new FichierSource(chemin)))
        {
            // 65,535 and 65,536 are the last byte of block 0 and the first of block 1. In file
            // mode these contiguous positions form one write, and 299,999 forms a second. After
            // saving, the cache is dropped, so Octet(65,536) reads 0xEF back from the file.
            doc.Changer(new[] { (65_535L, (byte)0xCD), (65_536L, (byte)0xEF), (299_999L, (byte)0x42) });
            doc.Enregistrer();
            Assert.False(doc.Modifie);
            Assert.False(doc.PeutAnnuler);
            Assert.Equal(0xEF, doc.Octet(65_536));
        }
        byte[] relu = File.ReadAllBytes(chemin);
        Assert.Equal(new byte[] { 0xCD, 0xEF }, relu[65_535..65_537]);
        Assert.Equal(0x42, relu[299_999]);
        Assert.Equal(orig[..65_535], relu[..65_535]);
    }

    [Fact]
    public void Enregistrer_sur_un_disque_reecrit_le_secteur_entier()
    {
        var source = new Memoire((byte[])orig.Clone(), true);
        using var doc = new Document(source);
        // 1000 and 1001 both lie in sector 1 (512 to 1023), so one 512-byte sector is reread,
        // overlaid with both changes and written once.
        doc.Changer(new[] { (1000L, (byte)(orig[1000] ^ 1)), (1001L, (byte)(orig[1001] ^ 1)) });
        Assert.Equal(1, doc.SecteursAEcrire());
        doc.Enregistrer();
        Assert.Equal(1, source.Ecritures);
        var secteur = new byte[512];
        source.Lire(512, secteur);
        // 488 = 1000 - 512 and 490 = 1002 - 512: the checks cover the bytes of the sector around
        // the two changes, which must keep their original values.
        Assert.Equal(orig[512..1000], secteur[..488]);
        Assert.Equal(orig[1000] ^ 1, secteur[488]);
        Assert.Equal(orig[1002..1024], secteur[490..]);
    }

    [Fact]
    public void Un_enregistrement_qui_echoue_garde_les_changements()
    {
        // The sector read succeeds and Ecrire throws. The finally block still calls FinirEcriture,
        // and the clearing of changes and undo comes after the try, so neither runs.
        var source = new Memoire((byte[])orig.Clone(), true) { RefuserEcriture = true };
        using var doc = new Document(source);
        doc.Changer(new[] { (1000L, (byte)(orig[1000] ^ 1)) });
        Assert.Throws<IOException>(doc.Enregistrer);
        Assert.False(source.EcritureOuverte);
        Assert.True(doc.EstModifie(1000));
        Assert.True(doc.PeutAnnuler);
    }

    [Fact]
    public void Copier_une_plage_avec_les_changements()
    {
        using var doc = new Document(new FichierSource(Fichier()));
        doc.Changer(new[] { (65_535L, (byte)(orig[65_535] ^ 1)) });
        string copie = Path.Combine(dossier, "plage.bin");
        var progres = new List<double>();
        // Copier starts at 65,530 / 512 * 512 = 65,024 and reads 516 bytes, then keeps offsets 506
        // to 515. The change at 65,535 is index 5 of the expected bytes.
        doc.Copier(65_530, 10, copie, new Progression(progres), CancellationToken.None);
        byte[] attendu = orig[65_530..65_540];
        attendu[5] ^= 1;
        Assert.Equal(attendu, File.ReadAllBytes(copie));
        Assert.Equal(1.0, progres[^1]);

        // The token is already cancelled, so the first loop pass throws before any chunk is read.
        Assert.Throws<OperationCanceledException>(() =>
            doc.Copier(0, 300_000, copie, null, new CancellationToken(true)));
    }

    /// <summary>Progress&lt;T&gt; passe par le contexte ; ici les valeurs sont gardées tout de suite.</summary>
    private sealed class Progression(List<double> valeurs) : IProgress<double>
    {
        /// <summary>
        /// Values are stored at once and in order, so progres[^1] is the final report.
        /// </summary>
        public void Report(double v) => valeurs.Add(v);
    }

    [Fact]
    public void Un_secteur_illisible_donne_moins_deux_et_des_zeros_comptes_a_la_copie()
    {
        // On a disk source, sector 3 (1536 to 2047) fails. The whole-block read of block 0 throws,
        // and the per-sector retry marks only sector 3.
        var source = new Memoire(orig, true);
        source.Illisibles.Add(3);
        using var doc = new Document(source);
        Assert.Equal(-2, doc.Octet(3 * 512 + 5));
        Assert.Equal(orig[2 * 512], doc.Octet(2 * 512));
        Assert.Equal(orig[4 * 512], doc.Octet(4 * 512));
        var plage = new byte[4];
        // Bytes 2046 and 2047 are in the unreadable sector and come back as 0. Bytes 2048 and 2049
        // start sector 4.
        doc.LirePlage(4 * 512 - 2, plage, 4);
        Assert.Equal(new byte[] { 0, 0, orig[2048], orig[2049] }, plage);

        string copie = Path.Combine(dossier, "image.bin");
        // The read starts at 512 with 2,488 bytes, rounded to 2,560 (five sectors). Entry 2 is
        // sector 3, which overlaps 1000 to 3000 and is counted once. The kept part starts at
        // buffer offset 488, so the zeros land at image offsets 536 to 1047.
        doc.Copier(1000, 2000, copie, null, CancellationToken.None);
        byte[] image = File.ReadAllBytes(copie);
        Assert.Equal(1, doc.SecteursIllisibles);
        Assert.Equal(2000, image.Length);
        Assert.Equal(new byte[512], image[(1536 - 1000)..(2048 - 1000)]);
        Assert.Equal(orig[1000..1536], image[..536]);

        source.Illisibles.Clear();
        // The cached block still holds the zeros and the unreadable mark. Rafraichir drops it, so
        // the next Octet rereads the now readable sector.
        doc.Rafraichir();
        Assert.Equal(orig[3 * 512 + 5], doc.Octet(3 * 512 + 5));
    }
}
