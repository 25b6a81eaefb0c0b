/*
 * Starts the program either as a desktop window or, with "--essai <folder>", as a headless
 * scenario that builds test files, exercises Document, Recherche, Inspecteur, Format and
 * Partitions, and writes a report and an exit code. In window mode, App calls Apres once the main
 * window exists. Apres reads the remaining options and attaches an Opened handler that either
 * draws the logo files, or opens a file or disk, jumps to an offset, replays a keystroke scenario
 * and saves a screenshot, closing the window when finished. Main stores Arguments first so that
 * Apres, which runs later, sees the same options.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace HexaFacile;

/// <summary>
/// Point d'entrée. Avec --essai, une suite d'opérations est faite et le résultat écrit dans un
/// fichier, pour pouvoir vérifier l'application sans bouton ni souris.
/// </summary>
public static class Program
{
    /// <summary>Version de l'assemblage (trois chiffres).</summary>
    public static string Version => typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    /// <summary>Arguments passés au lancement, exposés aux écrans.</summary>
    public static string[] Arguments { get; private set; } = Array.Empty<string>();

    /// <summary>Valeur qui suit un argument, null s'il est absent.</summary>
    public static string? Option(string[] args, string nom)
    {
        // Only the first occurrence of the option counts. For example, ["--aller", "446"] gives
        // "446", and an option that is the last argument gives null.
        int i = Array.IndexOf(args, nom);
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }

    /// <summary>
    /// Windows desktop UI and its clipboard and dialogs expect the main thread to be
    /// single-threaded apartment.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        Arguments = args;
        // A lone "--essai" with no folder falls through to normal window start-up.
        if (args.Length >= 2 && args[0] == "--essai")
        {
            // Headless mode never creates a window. The 0 or 1 from Essai becomes the process exit
            // code.
            return Essai(args[1]);
        }

        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    /// <summary>Application avec une police Inter embarquée (mêmes lettres partout).</summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();

    /// <summary>Sur la fenêtre principale : charge un fichier passé sur la ligne de commande.</summary>
    internal static void Apres(FenetrePrincipale f)
    {
        string[] args = Arguments;
        string? capture = Option(args, "--capture");
        string? disque = Option(args, "--disque");
        string? logo = Option(args, "--logo");
        string? aller = Option(args, "--aller");
        // The candidate file is the first argument that is not an option and not the value of
        // --capture, --logo or --aller, and that exists on disk. This keeps a screenshot path or
        // an offset from being opened as a document.
        string? fichier = args.FirstOrDefault(a => !a.StartsWith("--") && a != capture && a != logo && a != aller && File.Exists(a));

        // Everything runs once the window is shown, so the view and its size exist before a file
        // is loaded or the screen is captured.
        f.Opened += async (_, _) =>
        {
            // Logo mode only writes the icon files. The short delay lets the window appear before
            // it closes.
            if (logo is not null)
            {
                Logo(logo);
                await Task.Delay(300);
                f.Close();
                return;
            }
            // A --disque value takes priority over a file named on the command line.
            if (disque is not null)
            {
                await f.EssaiOuvrir(disque);
            }
            else if (fichier is not null)
            {
                await f.EssaiOuvrir(fichier);
            }

            // The jump is skipped when nothing opened or when the text is not a number
            // Format.LireNombre accepts, such as "0x1BE" or "7E00h".
            if (aller is not null && f.Doc is not null && Format.LireNombre(aller, out long position))
            {
                f.Vue.Aller(position, false, true);
            }

            // --essai-ui : rejoue un scénario de frappe dans la fenêtre elle-même.
            if (Option(args, "--essai-ui") is { } ficEssai && f.Doc is not null)
            {
                string resultat;
                // A failing scenario still produces a result file, containing the exception, so
                // the caller always has something to read.
                try { resultat = EssaiFenetre(f); }
                catch (Exception e) { resultat = "ERREUR " + e; }
                File.WriteAllText(ficEssai, resultat, new UTF8Encoding(false));
                // Closes without the unsaved-changes prompt, because the scenario leaves modified
                // bytes pending.
                f.FermerSansQuestion();
            }

            // With no capture requested the handler ends here. Under --essai-ui the window is also
            // closed after a short pause.
            if (capture is null)
            {
                if (Option(args, "--essai-ui") is not null)
                {
                    await Task.Delay(300);
                    f.Close();
                }
                return;
            }
            // The delay gives layout and the first render time to settle before the pixels are
            // taken.
            await Task.Delay(1500);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // The bitmap is sized in device pixels. For example, a 1280 × 820 window at
                // scaling 1.5 gives 1920 × 1230 pixels at 144 DPI, so the capture matches what is
                // on screen.
                double echelle = f.RenderScaling;
                using RenderTargetBitmap bmp = new(new PixelSize((int)(f.Bounds.Width * echelle), (int)(f.Bounds.Height * echelle)),
                    new Vector(96 * echelle, 96 * echelle));
                bmp.Render(f);
                bmp.Save(capture);
            }, DispatcherPriority.Background);
            f.Close();
        };
    }

    /// <summary>Scénario utilisateur rejoué dans VueHexa : frappe, annuler, rétablir.</summary>
    private static string EssaiFenetre(FenetrePrincipale f)
    {
        // Each check adds an "OK" or "FAUTE" line to the report. fautes counts failures for the
        // final verdict.
        StringBuilder r = new();
        int fautes = 0;
        void ok(bool condition, string t) { if (!condition) fautes++; r.AppendLine((condition ? "OK    " : "FAUTE ") + t); }
        VueHexa v = f.Vue;
        Document doc = f.Doc!;

        // Starts at byte 0 in the hex column. Byte 2 is recorded beforehand so later checks can
        // tell whether it changed.
        v.Aller(0, false, false);
        int avant = doc.Octet(0);
        int avantBis = doc.Octet(2);
        // Two hex digits complete one byte and move the cursor on. "ab", then "C" and "D" give AB
        // at 0 and CD at 1 with the cursor at 2, and lower-case input is accepted.
        frapper("ab"); frapper("C"); frapper("D");           // hexa
        ok(doc.Octet(0) == 0xAB && doc.Octet(1) == 0xCD && v.Curseur == 2, $"taper ABCD en hexa : {doc.Octet(0):X2} {doc.Octet(1):X2}, curseur {v.Curseur}");
        frapper("z");
        ok(doc.Octet(2) == avantBis, "une lettre qui n'est pas hexa est ignorée");
        key(Key.Tab);
        // In the text column each character becomes one byte. The check expects 0x48 for "H" and
        // 0xE9 for "é", a single-byte encoding and not UTF-8.
        frapper("Hé");
        ok(v.ZoneTexte && doc.Octet(2) == 0x48 && doc.Octet(3) == 0xE9, $"Tab puis « Hé » dans la colonne texte : {doc.Octet(2):X2} {doc.Octet(3):X2}");
        key(Key.Down);
        // Down moves by one row, so from byte 4 it lands on 4 + ParLigne, for example 20 with 16
        // bytes per line.
        ok(v.Curseur == 4 + v.ParLigne, $"flèche bas : curseur {v.Curseur}");
        key(Key.Right, KeyModifiers.Shift); key(Key.Right, KeyModifiers.Shift);
        // Two Shift+Right presses give a length of 3, so the selection counts the anchor byte as
        // well as the two it moved over.
        ok(v.SelLongueur == 3, $"Maj + flèches : {v.SelLongueur} octets choisis");
        key(Key.End, KeyModifiers.Control);
        ok(v.Curseur == doc.Longueur - 1, "Ctrl+Fin");
        key(Key.Z, KeyModifiers.Control);                                  // enlève « Hé »
        key(Key.Z, KeyModifiers.Control);
        // Undo does not move the view, so the check only looks at bytes 0 and 2 after two undos.
        ok(doc.Octet(2) == avantBis && doc.Octet(0) == 0xAB, "Ctrl+Z deux fois enlève « Hé »");
        key(Key.Y, KeyModifiers.Control);
        ok(doc.Octet(2) == 0x48, "Ctrl+Y remet le H");
        // Tab switches back to the hex column.
        key(Key.Tab);

        v.Aller(5, false, false);

        // Three pending bytes are expected: 0, 1 and 2, because "é" at 3 was undone and not
        // redone. The avant check makes sure byte 0 was not already AB, which would have left it
        // uncounted.
        ok(doc.Modifs.Count == 3 && avant != 0xAB, $"{doc.Modifs.Count} octets changés en attente");
        r.AppendLine(fautes == 0 ? "TOUT EST BON" : $"{fautes} FAUTE(S)");
        return r.ToString();

        // The local helpers raise routed events directly on VueHexa, so the keyboard handling runs
        // without focus or a real keyboard.
        void frapper(string t)
        {
            v.RaiseEvent(new TextInputEventArgs { Text = t, RoutedEvent = InputElement.TextInputEvent });
        }
        void key(Key k, KeyModifiers m = KeyModifiers.None)
        {
            v.RaiseEvent(new KeyEventArgs { Key = k, KeyModifiers = m, RoutedEvent = InputElement.KeyDownEvent });
        }
    }

    /// <summary>Dessine le logo de l'application (carré bleu, « 0x » en orange et « FF » en blanc) en
    /// plusieurs tailles dans un ICO (images PNG), avec aussi le 256 en PNG seul.</summary>
    private static void Logo(string dossier)
    {
        Directory.CreateDirectory(dossier);
        FontFamily mono = new("Cascadia Mono, Consolas, monospace");
        // Each size is drawn separately rather than scaled down, so small icons stay sharp. The
        // order here is also the order of the ICO entries.
        int[] tailles = { 256, 64, 48, 32, 16 };
        List<byte[]> images = new();
        foreach (int t in tailles)
        {
            Canvas c = new() { Width = t, Height = t };
            // All coordinates are laid out for 256 pixels and scaled by k. At 32 pixels, k = 0.125
            // and the 240-pixel square becomes 30 pixels at offset 1.
            double k = t / 256.0;
            c.Children.Add(new Border
            {
                Width = 240 * k, Height = 240 * k, CornerRadius = new CornerRadius(48 * k),
                Background = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                    GradientStops = { new GradientStop(Color.Parse("#2A5A94"), 0), new GradientStop(Color.Parse("#0F1D31"), 1) },
                },
                [Canvas.LeftProperty] = 8 * k,
                [Canvas.TopProperty] = 8 * k,
            });
            c.Children.Add(new TextBlock
            {
                Text = "0x", FontFamily = mono, FontWeight = FontWeight.Bold, FontSize = 92 * k,
                Foreground = new SolidColorBrush(Color.Parse("#FF9A5C")),
                [Canvas.LeftProperty] = 34 * k, [Canvas.TopProperty] = 22 * k,
            });
            c.Children.Add(new TextBlock
            {
                Text = "FF", FontFamily = mono, FontWeight = FontWeight.Bold, FontSize = 96 * k,
                Foreground = Brushes.White,
                [Canvas.LeftProperty] = 76 * k, [Canvas.TopProperty] = 118 * k,
            });
            // The canvas is never placed in a window, so measure and arrange must run by hand or
            // Render would draw an unsized control.
            c.Measure(new(t, t));
            c.Arrange(new(0, 0, t, t));
            using var bmp = new RenderTargetBitmap(new PixelSize(t, t), new Vector(96, 96));
            bmp.Render(c);
            using var png = new MemoryStream();
            bmp.Save(png);
            images.Add(png.ToArray());
            // Only the 256 image is also written as a stand-alone PNG file.
            if (t == 256)
            {
                File.WriteAllBytes(Path.Combine(dossier, "logo.png"), png.ToArray());
            }
        }
        using BinaryWriter w = new(File.Create(Path.Combine(dossier, "logo.ico")));
        // ICO header: reserved 0, type 1 for icon, then the number of images.
        w.Write((short)0); w.Write((short)1); w.Write((short)images.Count);
        // Image data starts after the 6-byte header and one 16-byte directory entry per image.
        // With five sizes that is 6 + 80 = 86.
        int debut = 6 + 16 * images.Count;
        for (int i = 0; i < images.Count; i++)
        {
            int t = tailles[i];
            // In an ICO entry a width or height of 256 does not fit in a byte and is written as 0.
            w.Write((byte)(t >= 256 ? 0 : t)); w.Write((byte)(t >= 256 ? 0 : t));
            w.Write((byte)0); w.Write((byte)0);
            // One colour plane and 32 bits per pixel, then the PNG length and its offset. Each
            // offset is the previous one plus the previous length.
            w.Write((short)1); w.Write((short)32);
            w.Write(images[i].Length); w.Write(debut);
            debut += images[i].Length;
        }
        // The PNG data is written in the same order as the directory entries, so the running
        // offsets match.
        foreach (byte[] im in images) w.Write(im);
    }

    /// <summary>
    /// Scénario sans fenêtre ni souris, dans <paramref name="dossier"/> : lit un fichier, le modifie,
    /// annule, rétablit, cherche, écrit. Résultat clair dans un fichier.
    /// </summary>
    private static int Essai(string dossier)
    {
        StringBuilder r = new();
        int fautes = 0;
        // A failed check only counts and reports, so the scenario goes on and the report lists
        // every result.
        void Verifier(bool ok, string texte) { if (!ok) fautes++; r.AppendLine((ok ? "OK    " : "FAUTE ") + texte); }
        try
        {
            Directory.CreateDirectory(dossier);
            r.AppendLine($"Hexa Facile {Version} · {RuntimeInformation.OSDescription} · administrateur : {Disques.EstAdministrateur()}");

            // 1. Document sur fichier : lecture à la demande, changements, annuler, rétablir, enregistrer.
            string chemin = Path.Combine(dossier, "essai.bin");
            byte[] orig = new byte[300_000];
            // The fixed seed gives the same content on every run. The known text at 200,000 gives
            // the searches a single target.
            new Random(7).NextBytes(orig);
            Encoding.ASCII.GetBytes("Bonjour Hexa Facile").CopyTo(orig, 200_000);
            File.WriteAllBytes(chemin, orig);

            using (Document doc = new(new FichierSource(chemin)))
            {
                Verifier(doc.Longueur == 300_000 && doc.Octet(123456) == orig[123456] && doc.Octet(300_000) == -1,
                    $"lecture : {doc.Longueur} octets, octet 123456 = {doc.Octet(123456):X2}");

                // 65,535 and 65,536 lie on either side of the 65,536 mark. The check's own wording
                // treats this pair as crossing between two blocks.
                doc.Changer(new[] { (10L, (byte)0xAB), ((long)ushort.MaxValue, (byte)0xCD), ((long)ushort.MaxValue + 1, (byte)0xEF) });
                doc.Changer(new[] { (299_999L, (byte)0x42) });
                // Three bytes, then one more, gives 4 pending changes. Octet(300_000) above
                // already showed that reading past the end returns -1.
                Verifier(doc.Modifs.Count == 4 && doc.Octet(65536) == 0xEF, $"4 octets changés (dont un à cheval entre deux blocs)");

                doc.Annuler();
                // Undo takes back only the last Changer call, the byte at 299,999, leaving 3
                // changes.
                Verifier(doc.Modifs.Count == 3 && doc.Octet(299_999) == orig[299_999], "annuler");
                doc.Retablir();
                Verifier(doc.Octet(299_999) == 0x42, "rétablir");
                doc.Changer(new[] { (20L, orig[20]) });                        // remettre l'origine compte pour rien
                // Writing back the original value of byte 20 is expected to leave the count at 4,
                // not add a fifth entry.
                Verifier(doc.Modifs.Count == 4, "remettre la valeur d'origine ne compte pas comme un changement");

                // Lecture d'une plage avec les changements appliqués.
                byte[] plage = new byte[10];
                // Bytes 65,530 to 65,539 are read, so index 5 is 65,535 (CD) and index 6 is 65,536
                // (EF), both taken from pending changes.
                doc.LirePlage(65530, plage, 10);
                Verifier(plage[5] == 0xCD && plage[6] == 0xEF, "lecture d'une plage avec les changements");

                // Recherche (dans l'original + les changements, ignorer la casse, suivante, retour).
                long h = Recherche.Chercher(doc, Encoding.ASCII.GetBytes("bonjour HEXA"), true, 0, false, null, CancellationToken.None);
                Verifier(h == 200_000, $"recherche texte sans casse : {h}");
                // Searching from 65,000 for CD EF must find 65,535, a match that exists only in
                // the changes and crosses between the two blocks.
                long h2 = Recherche.Chercher(doc, new byte[] { 0xCD, 0xEF }, false, 65_000, false, null, CancellationToken.None);
                Verifier(h2 == 65_535, $"recherche hexa dans les changements : {h2}");
                // A backward search from 299,000 must reach the text at 200,000.
                long h3 = Recherche.Chercher(doc, Encoding.ASCII.GetBytes("Bonjour"), false, 299_000, true, null, CancellationToken.None);
                Verifier(h3 == 200_000, $"recherche vers l'arrière : {h3}");
                // Starting one byte after the match, a forward search is expected to find nothing
                // and return -1.
                Verifier(Recherche.Chercher(doc, Encoding.ASCII.GetBytes("Bonjour"), false, 200_001, false, null, CancellationToken.None) == -1, "recherche suivante : rien après");

                // Enregistrer runs inside the using block, before the source is disposed. The file
                // is then read back from disk to check the result.
                doc.Enregistrer();
            }
            byte[] relu = File.ReadAllBytes(chemin);
            // Byte 11 checks that unchanged bytes around an edit were kept.
            Verifier(relu.Length == 300_000 && relu[10] == 0xAB && relu[65535] == 0xCD && relu[65536] == 0xEF && relu[299_999] == 0x42 && relu[11] == orig[11],
                "enregistré puis relu depuis le disque");

            // 2. Copier une sélection dans un nouveau fichier.
            using (Document doc = new(new FichierSource(chemin)))
            {
                string copie = Path.Combine(dossier, "plage.bin");
                // Copies 10 bytes from 65,530 of the saved file, so byte 5 of the copy is the CD
                // written at 65,535.
                doc.Copier(65530, 10, copie, null, CancellationToken.None);
                byte[] sel = File.ReadAllBytes(copie);
                Verifier(sel.Length == 10 && sel[5] == 0xCD, "enregistrer une sélection");
            }

            // 3. Nombres (valeurs de l'inspecteur).
            string[] v32 = Inspecteur.Valeurs(new byte[] { 0x78, 0x56, 0x34, 0x12, 0, 0, 0, 0, 1, 2, 3, 4, 5, 6, 7, 8 }, 16, grandBoutiste: false);
            Verifier(v32[5] == 0x12345678.ToString("N0", Format.Fr) && v32[1] == "120" && v32[0] == "0111 1000", "inspecteur 32 bits = " + v32[5] + ", binaire = " + v32[0]);
            // Read big-endian, 12 34 gives 0x1234 at index 3.
            string[] v16 = Inspecteur.Valeurs(new byte[] { 0x12, 0x34, 0, 0 }, 4, grandBoutiste: true);
            Verifier(v16[3] == 0x1234.ToString("N0", Format.Fr), "inspecteur grand-boutiste 16 bits = " + v16[3]);
            Verifier(Format.LireNombre("0x1BE", out long n1) && n1 == 446 && Format.LireNombre("7E00h", out long n2) && n2 == 0x7E00 && Format.LireNombre("512", out long n3) && n3 == 512, "lecture des nombres (0x1BE, 7E00h, 512)");

            // 4. Partitions sur un faux disque en fichier (MBR puis GPT).
            string faux = Path.Combine(dossier, "mbr.img");
            byte[] mbr = new byte[32 * 1024];
            // The first MBR partition entry starts at 446: +4 is the type byte, +8 the first
            // sector and +12 the sector count, both 32-bit little-endian. 0x80 marks it active and
            // 55 AA at 510 is the boot signature.
            mbr[446 + 4] = 0x07;
            BitConverter.GetBytes(2048u).CopyTo(mbr, 446 + 8);
            BitConverter.GetBytes(100_000u).CopyTo(mbr, 446 + 12);
            mbr[446] = 0x80;
            mbr[510] = 0x55; mbr[511] = 0xAA;
            File.WriteAllBytes(faux, mbr);
            using (Document doc = new(new FauxDisque(faux)))
            {
                var (nom, parts) = Partitions.Lire(doc);
                // Type 0x07 is expected to be named with a leading "NTFS".
                Verifier(nom.StartsWith("MBR") && parts.Count == 1 && parts[0].Debut == 2048 && parts[0].Type.StartsWith("NTFS"), $"MBR : {nom}, {parts.Count} partition(s)");
            }

            Array.Clear(mbr);
            // 450 is the type byte of the first MBR entry. The 0xEE protective entry marks the
            // disk as GPT.
            mbr[450] = 0xEE;                                                   // « protective »
            mbr[510] = 0x55; mbr[511] = 0xAA;
            // GPT header at sector 1 (byte 512): the signature, then at +72 the sector of the
            // entry table (2), at +80 the entry count and at +84 the entry size, both 128.
            Encoding.ASCII.GetBytes("EFI PART").CopyTo(mbr, 512);
            BitConverter.GetBytes(2L).CopyTo(mbr, 584);
            BitConverter.GetBytes(128).CopyTo(mbr, 592);
            BitConverter.GetBytes(128).CopyTo(mbr, 596);
            // The first entry, at sector 2, holds the type GUID at +0, the first and last sectors
            // at +32 and +40, and the UTF-16 name at +56.
            new Guid("EBD0A0A2-B9E5-4433-87C0-68B6B72699C7").ToByteArray().CopyTo(mbr, 1024);
            BitConverter.GetBytes(34L).CopyTo(mbr, 1024 + 32);
            BitConverter.GetBytes(63L).CopyTo(mbr, 1024 + 40);
            Encoding.Unicode.GetBytes("Mes données").CopyTo(mbr, 1024 + 56);
            File.WriteAllBytes(faux, mbr);
            using (Document doc = new(new FauxDisque(faux)))
            {
                var (nom, parts) = Partitions.Lire(doc);
                // Sectors 34 to 63 inclusive give 63 − 34 + 1 = 30 sectors. The GUID written above
                // is expected to be named "données Windows".
                Verifier(nom == "GPT" && parts.Count == 1 && parts[0].Nom == "Mes données" && parts[0].Secteurs == 30 && parts[0].Type == "données Windows", $"GPT : {parts.FirstOrDefault()}");

                // Changer un secteur et enregistrer : un seul secteur réécrit sur le faux disque.
                doc.Changer(new[] { (1000L, (byte)0x99) });
                // Byte 1000 lies in sector 1 (bytes 512 to 1023), so exactly one sector must be
                // rewritten.
                Verifier(doc.SecteursAEcrire() == 1, "1 secteur à écrire");
                doc.Enregistrer();
                byte[] apres = File.ReadAllBytes(faux);
                // Byte 512 still holding the "E" of the signature shows the whole sector was read,
                // patched and written back, not just the one byte.
                Verifier(apres[1000] == 0x99 && apres[512] == 'E', "écriture d'un secteur entier, le reste du secteur gardé");
            }

            // 5. Disques listés (ne lit pas le contenu : pas besoin d'administrateur).
            var disques = Disques.Lister();
            // Physical disks and volumes are counted apart, using EstVolume.
            r.AppendLine($"Disques vus : {disques.Count(x => !x.EstVolume)}, lecteurs : {disques.Count(x => x.EstVolume)}");
            foreach (var d in disques)
            {
                r.AppendLine($"      {d.Nom} — {d.Detail}");
            }
            Verifier(disques.Any(x => !x.EstVolume), "au moins un disque physique dans la liste");

            // 6. Lecture d'un vrai disque 0 (seulement en administrateur).
            if (Disques.EstAdministrateur())
            {
                using Document disque = new(new DisqueSource(@"\\.\PhysicalDrive0", "Disque 0"));
                // 510 and 511 are where the MBR boot signature sits in sector 0.
                int a = disque.Octet(510), b = disque.Octet(511);
                var (nom, parts) = Partitions.Lire(disque);
                Verifier(a == 0x55 && b == 0xAA, $"disque 0 lu : {Format.Taille(disque.Longueur)}, secteur 0 se termine par {a:X2} {b:X2}, {nom}, {parts.Count} partition(s)");
                long fin = disque.Longueur - 1;
                // Octet returns −1 past the end, and the check accepts anything from −2 up, so it
                // passes as long as reading the last byte does not throw.
                Verifier(disque.Octet(fin) >= -2, $"dernier octet du disque lu ({fin})");
            }
            else
            {
                r.AppendLine("--    lecture d'un vrai disque sautée (pas administrateur)");
            }
        }
        catch (Exception e)
        {
            // An exception counts as one fault, and the report is still written below.
            fautes++;
            r.AppendLine("ERREUR " + e);
        }
        r.AppendLine(fautes == 0 ? "TOUT EST BON" : $"{fautes} FAUTE(S)");
        File.WriteAllText(Path.Combine(dossier, "rapport.txt"), r.ToString(), new UTF8Encoding(false));
        // The exit code is 0 only when every check passed.
        return fautes == 0 ? 0 : 1;
    }

    /// <summary>Faux disque pour les essais : un fichier, avec lecture et écriture alignées sur le secteur.</summary>
    private sealed class FauxDisque : ISource
    {
        private readonly FichierSource f;
        public FauxDisque(string chemin) { Chemin = chemin; f = new(chemin); }
        public string Nom => "faux disque";
        public string Chemin { get; }
        public long Longueur => f.Longueur;
        public int TailleSecteur => 512;
        public bool EstDisque => true;
        public bool EstVolume => false;
        public int Lire(long pos, Span<byte> dest)
        {
            // Any read or write whose start or length is not a multiple of 512 throws. The
            // scenario therefore fails if Document issues unaligned calls to a disk source.
            if (pos % TailleSecteur != 0 || dest.Length % TailleSecteur != 0) throw new ArgumentException("non aligné");
            return f.Lire(pos, dest);
        }
        public void PreparerEcriture() => f.PreparerEcriture();
        public void Ecrire(long pos, ReadOnlySpan<byte> d)
        {
            if (pos % TailleSecteur != 0 || d.Length % TailleSecteur != 0) throw new ArgumentException("non aligné");
            f.Ecrire(pos, d);
        }
        public void FinirEcriture() => f.FinirEcriture();
        public void Dispose() => f.Dispose();
    }
}
