/*
 * Drives FenetrePrincipale on Avalonia's headless platform as a user would: key presses, typed
 * text, menu and button clicks raised as routed events, drag and drop, and dialogs found among the
 * window's owned windows. Each instance points HEXA_FACILE_DONNEES at its own temporary folder. It
 * also writes a 5000-byte essai.bin whose byte i is i * 7 truncated to a byte, with "Bonjour le
 * monde" at 0x100 and "BONJOUR" at 0x900 for the searches. After each simulated input, the helpers
 * run the UI dispatcher's queued jobs so assertions see the result. Attendre polls for work that
 * finishes later, such as saves, searches and dialogs.
 */
using System.Reflection;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

[assembly: AvaloniaTestApplication(typeof(HexaFacile.Tests.FenetreTests))]

namespace HexaFacile.Tests;

/// <summary>Les travaux de la fenêtre, menés comme un utilisateur : clavier, menus et dialogues.</summary>
public class FenetreTests : IDisposable
{
    /// <summary>
    /// The assembly attribute names this class, so the headless xUnit runner builds the application
    /// from this method.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    private readonly string dossier = Directory.CreateTempSubdirectory("hexa-fenetre").FullName;
    private readonly string chemin;

    public FenetreTests()
    {
        // Set before any window is built, so what the window stores under this variable ends up in
        // the folder Dispose deletes.
        Environment.SetEnvironmentVariable("HEXA_FACILE_DONNEES", dossier);
        chemin = Path.Combine(dossier, "essai.bin");
        byte[] octets = new byte[5000];
        // Byte 1 is 7 and byte 2 is 14, values later tests rely on when checking that an edit or
        // an undo left a byte as it was.
        for (int i = 0; i < octets.Length; i++) octets[i] = (byte)(i * 7);
        "Bonjour le monde"u8.CopyTo(octets.AsSpan(0x100));
        "BONJOUR"u8.CopyTo(octets.AsSpan(0x900));
        File.WriteAllBytes(chemin, octets);
    }

    public void Dispose() => Directory.Delete(dossier, true);

    private async Task<FenetrePrincipale> Ouvrir()
    {
        var f = new FenetrePrincipale();
        f.Show();
        await f.EssaiOuvrir(chemin);
        // Runs the UI updates queued while the file was opening.
        Dispatcher.UIThread.RunJobs();
        return f;
    }

    private static void Touche(Window f, Key k, RawInputModifiers m = RawInputModifiers.None)
    {
        // A press and a release with no physical key, then the queued UI work.
        f.KeyPress(k, m, PhysicalKey.None, null);
        f.KeyRelease(k, m, PhysicalKey.None, null);
        Dispatcher.UIThread.RunJobs();
    }

    private static void Taper(Window f, string texte)
    {
        f.KeyTextInput(texte);
        Dispatcher.UIThread.RunJobs();
    }

    private static void Menu(Window f, string entete)
    {
        // Takes the first MenuItem whose header string matches and raises Click on it directly, so
        // the menu need not be open. First throws if no entry matches.
        f.GetLogicalDescendants().OfType<MenuItem>().First(m => m.Header as string == entete)
            .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Le dialogue ouvert par la fenêtre (attend qu'il apparaisse).</summary>
    private static Window Dialogue(Window f)
    {
        // The newest owned window is taken as the dialog the last action opened.
        Attendre(() => f.OwnedWindows.Count > 0);
        return f.OwnedWindows[^1];
    }

    private static void Cliquer(Window w, string texte)
    {
        w.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == texte)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    private static string Textes(Window w) =>
        string.Join("\n", w.GetLogicalDescendants().OfType<TextBlock>().Where(t => t.IsVisible).Select(t => t.Text));

    private static void Attendre(Func<bool> condition)
    {
        // Up to 500 rounds of 10 ms, about 5 seconds, running UI jobs each time. The final assert
        // makes a condition that is never met fail instead of hanging.
        for (int i = 0; i < 500 && !condition(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(10);
        }
        Assert.True(condition());
    }

    private static Window Repondre(Window f, string bouton)
    {
        var d = Dialogue(f);
        Cliquer(d, bouton);
        return d;
    }

    /// <summary>Écrit le texte dans la boîte du dialogue et clique le bouton.</summary>
    private static void Saisir(Window d, string texte, string bouton)
    {
        // The first TextBox found in the dialog receives the text.
        d.GetLogicalDescendants().OfType<TextBox>().First().Text = texte;
        Cliquer(d, bouton);
    }

    /// <summary>Ouvre le dialogue par un raccourci, y tape le texte et clique le bouton.</summary>
    private static Window Demander(Window f, Key raccourci, string texte, string bouton)
    {
        Touche(f, raccourci, RawInputModifiers.Control);
        var d = Dialogue(f);
        Saisir(d, texte, bouton);
        return d;
    }

    [AvaloniaFact]
    public async Task Ouvrir_un_fichier_et_ses_erreurs()
    {
        var f = new FenetrePrincipale();
        f.Show();
        Assert.Contains("Aucun fichier ouvert", Textes(f));
        // The open is started but not awaited. The error dialog is answered first, and only then
        // is the task awaited.
        var echec = f.EssaiOuvrir(Path.Combine(dossier, "absent.bin"));
        Assert.Contains("Impossible d'ouvrir", Textes(Repondre(f, "OK")));
        await echec;
        Assert.Null(f.Doc);

        // Glisser-déposer un fichier verrouillé par un autre donne le message ; libre, il s'ouvre.
        using (new FileStream(chemin, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            // The FileShare.None stream is still held, so this drop meets a locked file. The drop
            // after the block meets a free one.
            await Deposer(f, chemin);
            Assert.Contains("Impossible d'ouvrir ce fichier", Textes(Repondre(f, "OK")));
        }
        Assert.Null(f.Doc);
        await Deposer(f, chemin);
        Attendre(() => f.Doc != null);
        Assert.Equal(5000, f.Doc!.Longueur);
        Assert.Equal("Hexa Facile — essai.bin", f.Title);
        // 5000 / 1024 = 4.88, shown as "4,9 Ko" with a French comma. The exact size follows,
        // beginning "5" of "5 000".
        Assert.Contains("Taille : 4,9 Ko (5", Textes(f));

        if (!OperatingSystem.IsWindows())
        {
            // Away from Windows, Ctrl+D answers with a message containing "que sur Windows".
            Touche(f, Key.D, RawInputModifiers.Control);
            Assert.Contains("que sur Windows", Textes(Repondre(f, "OK")));
        }
    }

    private static async Task Deposer(Window f, string fichier)
    {
        var donnees = new DataObject();
        // Wraps the path as an IStorageFile from the window's own storage provider and offers it
        // as dropped files.
        donnees.Set(DataFormats.Files, new[] { await f.StorageProvider.TryGetFileFromPathAsync(new Uri(fichier)) });
        // Enter, over, then drop, all at the same point inside the window.
        foreach (var etape in new[] { RawDragEventType.DragEnter, RawDragEventType.DragOver, RawDragEventType.Drop })
            f.DragDrop(new Point(300, 300), etape, donnees, DragDropEffects.Copy);
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public async Task Parcourir_au_clavier_a_la_souris_et_a_l_ascenseur()
    {
        var f = await Ouvrir();
        var v = f.Vue;
        Touche(f, Key.Right);
        Touche(f, Key.Down);
        // Right then Down: 1 + 16 = 17, so a line holds 16 bytes. End then goes to 31, the last
        // byte of that line.
        Assert.Equal(17, v.Curseur);
        Touche(f, Key.End);
        Assert.Equal(31, v.Curseur);
        Touche(f, Key.Home);
        Touche(f, Key.PageDown);
        // Home goes back to 16, and PageDown adds one screen of lines.
        Assert.Equal(16 + v.LignesVisibles * 16, v.Curseur);
        Touche(f, Key.End, RawInputModifiers.Control);
        Assert.Equal(4999, v.Curseur);
        Touche(f, Key.Home, RawInputModifiers.Control);
        Touche(f, Key.Right, RawInputModifiers.Shift);
        Touche(f, Key.Right, RawInputModifiers.Shift);
        // Ctrl+Home puts the cursor on 0, and two Shift+Right extend the selection to 0 through 2.
        Assert.Contains("Sélection : 3 octets (0–2)", Textes(f));
        Touche(f, Key.Escape);
        Assert.False(v.ASelection);

        // Molette et ascenseur font défiler ; un clic sur l'en-tête vise la première ligne visible,
        // ici dans la dernière colonne de texte.
        var barre = f.GetLogicalDescendants().OfType<Avalonia.Controls.Primitives.ScrollBar>().First();
        f.MouseWheel(v.TranslatePoint(new Point(50, 50), f)!.Value, new Vector(0, -1));
        // One wheel notch down moves the scroll bar to 3.
        Assert.Equal(3, barre.Value);
        barre.Value = 10;
        var haut = v.TranslatePoint(new Point(v.LargeurIdeale - 17, 1), f)!.Value;
        f.MouseDown(haut, MouseButton.Left);
        f.MouseMove(haut.WithY(haut.Y + v.Bounds.Height - 2));
        f.MouseUp(haut.WithY(haut.Y + v.Bounds.Height - 2), MouseButton.Left);
        Assert.True(v.ZoneTexte);
        Assert.Equal(10 * 16 + 15, v.SelDebut);
        Assert.Equal(15, v.SelFin % 16);
        Assert.True(v.SelFin > v.SelDebut);
        Assert.Contains($"Position : {v.Curseur:X} h", Textes(f));
    }

    [AvaloniaFact]
    public async Task Modifier_puis_annuler_et_retablir()
    {
        var f = await Ouvrir();
        var d = f.Doc!;
        Taper(f, "4");
        // "4" then "1" set byte 0 to 0x41 and move on. "z" is not a hex digit, so byte 1 stays 7.
        Taper(f, "1");
        Taper(f, "z");
        Assert.Equal(0x41, d.Octet(0));
        Assert.Equal(7, d.Octet(1));
        Touche(f, Key.Tab);
        // Tab switches to the text column. "Z" goes to byte 1 and "é" to byte 2 as 0xE9, its
        // Latin-1 code.
        Taper(f, "Zé");
        Assert.Equal('Z', d.Octet(1));
        Assert.Equal(0xE9, d.Octet(2));
        Assert.Contains("3 octet(s) changé(s)", Textes(f));
        Assert.EndsWith(" •", f.Title);

        Touche(f, Key.Z, RawInputModifiers.Control);
        // Undo gives byte 2 back its original 14. Ctrl+Shift+Z, and after the toolbar undo Ctrl+Y,
        // each redo it.
        Assert.Equal(14, d.Octet(2));
        Touche(f, Key.Z, RawInputModifiers.Control | RawInputModifiers.Shift);
        Assert.Equal(0xE9, d.Octet(2));
        Cliquer(f, "↶ Annuler");
        Touche(f, Key.Y, RawInputModifiers.Control);
        Assert.Equal(0xE9, d.Octet(2));
    }

    [AvaloniaFact]
    public async Task Enregistrer_ecrit_le_fichier()
    {
        var f = await Ouvrir();
        Taper(f, "AB");
        Touche(f, Key.S, RawInputModifiers.Control);
        // The title drops its trailing " •" once the save has finished.
        Attendre(() => f.Title == "Hexa Facile — essai.bin");
        Assert.Equal(0xAB, File.ReadAllBytes(chemin)[0]);
    }

    [AvaloniaFact]
    public async Task Copier_et_ecrire_un_fichier_vont_jusqu_au_choix_du_fichier()
    {
        var f = await Ouvrir();
        Menu(f, "Enregistrer la sélection dans un fichier…");
        // With nothing selected, this menu only shows a message. Shift+Right then selects bytes 0
        // and 1 for the three menus below, which open no dialog window here and leave the document
        // unchanged.
        Assert.Contains("Choisissez d'abord des octets", Textes(Repondre(f, "OK")));
        Touche(f, Key.Right, RawInputModifiers.Shift);
        Menu(f, "Enregistrer la sélection dans un fichier…");
        Menu(f, "Enregistrer une copie (ou l'image du disque)…");
        Menu(f, "Écrire un fichier ici…");
        Dispatcher.UIThread.RunJobs();
        Assert.Empty(f.OwnedWindows);
        Assert.False(f.Doc!.Modifie);

        // Une copie demandée pendant une recherche n'est pas faite, et le fichier choisi reste.
        string garder = Path.Combine(dossier, "garder.bin"), gros = Path.Combine(dossier, "gros.bin");
        File.WriteAllText(garder, "garder");
        // A 1 GiB file that does not contain "zzz", so the search is still running when the copy
        // is asked for.
        using (var s = File.Create(gros)) s.SetLength(1L << 30);
        var g = new FenetrePrincipale();
        var fichier = await f.StorageProvider.TryGetFileFromPathAsync(new Uri(garder));
        // ChoixFixe is installed before the window is shown, so a save picker would hand back
        // garder.bin.
        ChoixFixe.Poser(g, fichier!);
        g.Show();
        await g.EssaiOuvrir(gros);
        Demander(g, Key.F, "zzz", "Chercher");
        var stop = g.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == "Arrêter");
        Attendre(() => stop.IsVisible);
        Menu(g, "Enregistrer une copie (ou l'image du disque)…");
        // garder.bin keeps its text, so no copy was written while the search ran.
        Assert.Equal("garder", File.ReadAllText(garder));
        Cliquer(g, "Arrêter");
        Attendre(() => !stop.IsVisible);
    }

    /// <summary>
    /// Le choix de fichiers d'une fenêtre où Enregistrer rend toujours ce fichier. L'interface ne
    /// s'implémente pas en code, d'où le mandataire ; la fenêtre le garde dans un champ privé.
    /// </summary>
    public class ChoixFixe : DispatchProxy
    {
        /// <summary>
        /// The file handed back for any save request.
        /// </summary>
        private IStorageFile? fichier;

        public static void Poser(TopLevel fenetre, IStorageFile fichier)
        {
            // DispatchProxy.Create builds an IStorageProvider whose every call goes to Invoke. The
            // cast through object reaches the proxy's own field.
            var c = Create<IStorageProvider, ChoixFixe>();
            ((ChoixFixe)(object)c).fichier = fichier;
            // Replaces TopLevel's private _storageProvider by reflection. The ! makes a missing
            // field throw when SetValue is called.
            typeof(TopLevel).GetField("_storageProvider", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(fenetre, c);
        }

        /// <summary>
        /// SaveFilePickerAsync returns the fixed file, and any other member throws
        /// NotSupportedException.
        /// </summary>
        protected override object? Invoke(MethodInfo? methode, object?[]? arguments) =>
            methode?.Name == nameof(IStorageProvider.SaveFilePickerAsync) ? Task.FromResult(fichier) : throw new NotSupportedException();
    }

    [AvaloniaFact]
    public async Task Relire_oublie_ce_qui_est_lu_et_garde_les_changements()
    {
        var f = await Ouvrir();
        Taper(f, "AB");
        // Writes 0x5A at position 100 through a second stream, behind the open document's back.
        using (var s = new FileStream(chemin, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
        {
            s.Position = 100;
            s.WriteByte(0x5A);
        }
        // Byte 100 sits in block 0, already read, so the old value still shows until F5 rereads
        // it. The pending 0xAB at 0 must survive.
        Assert.NotEqual(0x5A, f.Doc!.Octet(100));
        Touche(f, Key.F5);
        Assert.Equal(0x5A, f.Doc.Octet(100));
        Assert.Equal(0xAB, f.Doc.Octet(0));
    }

    [AvaloniaFact]
    public async Task Fermer_et_quitter_demandent_pour_les_changements()
    {
        var f = await Ouvrir();
        Taper(f, "AB");
        Menu(f, "Fermer");
        // Cancelling this prompt keeps the document open.
        Assert.Contains("1 octet(s) changé(s) dans « essai.bin »", Textes(Repondre(f, "Annuler")));
        Attendre(() => f.OwnedWindows.Count == 0);
        Assert.NotNull(f.Doc);

        Menu(f, "Fermer");
        Repondre(f, "Ne pas enregistrer");
        Attendre(() => f.Doc == null);
        // "Ne pas enregistrer" closes without writing, so byte 0 keeps its original 0 (0 * 7).
        Assert.Equal(0, File.ReadAllBytes(chemin)[0]);
        Assert.Contains("Aucun fichier ouvert", Textes(f));

        await f.EssaiOuvrir(chemin);
        Taper(f, "CD");
        Menu(f, "Quitter");
        // Quitter then "Enregistrer" writes 0xCD before the window hides.
        Repondre(f, "Enregistrer");
        Attendre(() => !f.IsVisible);
        Assert.Equal(0xCD, File.ReadAllBytes(chemin)[0]);
    }

    [AvaloniaFact]
    public async Task Presse_papiers_copier_en_hexa_en_texte_et_coller()
    {
        var f = await Ouvrir();
        f.Vue.Selectionner(0x100, 0x102);
        Touche(f, Key.C, RawInputModifiers.Control);
        // 0x100 to 0x102 hold "Bon": Ctrl+C copies it as hex, and Ctrl+Shift+C as text.
        Assert.Equal("42 6F 6E", await f.Clipboard!.TryGetTextAsync());
        Touche(f, Key.C, RawInputModifiers.Control | RawInputModifiers.Shift);
        Assert.Equal("Bon", await f.Clipboard.TryGetTextAsync());

        await f.Clipboard!.SetTextAsync("DE AD");
        // In the hex column, "DE AD" pastes two bytes at 0x100 and 0x101.
        Touche(f, Key.V, RawInputModifiers.Control);
        Attendre(() => f.Doc!.Octet(0x101) == 0xAD);
        Assert.Equal(0xDE, f.Doc!.Octet(0x100));
        Touche(f, Key.Tab);
        // In the text column the same clipboard is pasted as its five ASCII characters, starting
        // at 0x102.
        Touche(f, Key.V, RawInputModifiers.Control);
        Attendre(() => f.Doc.Octet(0x106) == 'D');
        Assert.Equal("DE AD", Encoding.ASCII.GetString(Enumerable.Range(0x102, 5).Select(i => (byte)f.Doc.Octet(i)).ToArray()));
    }

    [AvaloniaFact]
    public async Task Selectionner_tout_le_secteur_et_remplir()
    {
        var f = await Ouvrir();
        Touche(f, Key.A, RawInputModifiers.Control);
        // Ctrl+A selects all 5000 bytes. Ctrl+L then selects the cursor's sector, 4608 (9 * 512)
        // to the last byte 4999.
        Assert.Equal(5000, f.Vue.SelLongueur);
        Touche(f, Key.L, RawInputModifiers.Control);
        Assert.Equal((4608, 4999), (f.Vue.SelDebut, f.Vue.SelFin));

        Menu(f, "Remplir la sélection…");
        var d = Dialogue(f);
        // "DE A" has an odd number of hex digits and is refused. "DE AD" repeats over the sector:
        // 4999 - 4608 = 391 is odd, so the last byte gets 0xAD, and byte 1 outside the selection
        // stays 7.
        Saisir(d, "DE A", "Remplir");
        Assert.Contains("Écrivez un ou plusieurs octets", Textes(d));
        Saisir(d, "DE AD", "Remplir");
        Attendre(() => f.Doc!.Modifs.Count > 0);
        Assert.Equal(0xDE, f.Doc!.Octet(4608));
        Assert.Equal(0xAD, f.Doc.Octet(4999));
        Assert.Equal(7, f.Doc.Octet(1));

        // Un fichier vide : tout sélectionner laisse le curseur à 0.
        Menu(f, "Fermer");
        Repondre(f, "Ne pas enregistrer");
        Attendre(() => f.Doc == null);
        File.WriteAllBytes(chemin, []);
        await f.EssaiOuvrir(chemin);
        Touche(f, Key.A, RawInputModifiers.Control);
        // With an empty file, select-all leaves the cursor at 0.
        Assert.Equal(0, f.Vue.Curseur);
    }

    [AvaloniaFact]
    public async Task Aller_a_une_position_ou_un_secteur()
    {
        var f = await Ouvrir();
        // "zz" is neither decimal nor hex. "5000" is one past the last byte. "0x1F0" is read as
        // hex.
        var d = Demander(f, Key.G, "zz", "Aller");
        Assert.Contains("Écrivez un nombre", Textes(d));
        Saisir(d, "5000", "Aller");
        Assert.Contains("Hors limites : la fin est à 4", Textes(d));
        Saisir(d, "0x1F0", "Aller");
        Attendre(() => f.Vue.Curseur == 0x1F0);

        // "+10" moves relative to the cursor: 0x1F0 + 10 = 0x1FA.
        Demander(f, Key.G, "+10", "Aller");
        Attendre(() => f.Vue.Curseur == 0x1FA);
        Touche(f, Key.G, RawInputModifiers.Control);
        d = Dialogue(f);
        d.GetLogicalDescendants().OfType<RadioButton>().First(r => r.Content is string s && s.StartsWith("Secteur")).IsChecked = true;
        // In sector mode, 2 means 2 * 512 = 1024.
        Saisir(d, "2", "Aller");
        Attendre(() => f.Vue.Curseur == 1024);
    }

    [AvaloniaFact]
    public async Task Rechercher_suivant_precedent_et_rien_trouve()
    {
        var f = await Ouvrir();
        // "bonjour" first finds "Bonjour" at 0x100, 7 bytes long. F3 goes on to "BONJOUR" at
        // 0x900, a further F3 finds nothing, and Shift+F3 goes back.
        Demander(f, Key.F, "bonjour", "Chercher");
        Attendre(() => f.Vue.SelDebut == 0x100 && f.Vue.SelLongueur == 7);
        Touche(f, Key.F3);
        Attendre(() => f.Vue.SelDebut == 0x900);
        Touche(f, Key.F3);
        Assert.Contains("Rien trouvé après le curseur", Textes(Repondre(f, "OK")));
        Touche(f, Key.F3, RawInputModifiers.Shift);
        Attendre(() => f.Vue.SelDebut == 0x100);

        // Octets en hexadécimal, puis texte avec la casse.
        Chercher(f, "Hexadécimal", "42 4F", true);
        Attendre(() => f.Vue.SelDebut == 0x900);
        Chercher(f, "Texte", "BONJOUR", false);
        Attendre(() => f.Vue.SelDebut == 0x900);
    }

    private static void Chercher(Window f, string type, string texte, bool casse)
    {
        // The cursor goes back to 0 so each search starts from the top.
        Touche(f, Key.Home, RawInputModifiers.Control);
        Touche(f, Key.F, RawInputModifiers.Control);
        var d = Dialogue(f);
        d.GetLogicalDescendants().OfType<RadioButton>().First(r => r.Content as string == type).IsChecked = true;
        d.GetLogicalDescendants().OfType<CheckBox>().First().IsChecked = casse;
        Saisir(d, texte, "Chercher");
    }

    [AvaloniaFact]
    public async Task Secteurs_precedent_suivant_et_lignes()
    {
        var f = await Ouvrir();
        Touche(f, Key.PageDown, RawInputModifiers.Control);
        // Ctrl+PageDown and the "Secteur ▶" button each move one 512-byte sector, and Ctrl+PageUp
        // moves back one.
        Assert.Equal(512, f.Vue.Curseur);
        Cliquer(f, "Secteur ▶");
        Assert.Equal(1024, f.Vue.Curseur);
        Touche(f, Key.PageUp, RawInputModifiers.Control);
        Assert.Equal(512, f.Vue.Curseur);
        Assert.Contains("Secteur : 1 / 9", Textes(f));
        Menu(f, "Ligne entre les secteurs");
        Assert.False(f.Vue.LignesSecteurs);
    }

    [AvaloniaFact]
    public async Task Reglages_gardes_et_appliques_au_demarrage()
    {
        var f = await Ouvrir();
        Menu(f, "Couleurs : Clair");
        Menu(f, "32 octets par ligne");
        // The first CheckBox and the width are changed as well, to check that they are restored
        // too.
        f.GetLogicalDescendants().OfType<CheckBox>().First().IsChecked = true;
        f.Width = 1111;
        Assert.Equal("clair", Themes.Actuel);
        Assert.Equal(32, f.Vue.ParLigne);
        Menu(f, "Quitter");

        // The theme is switched away before a new window is built, so getting "clair" back proves
        // the settings were stored and reapplied.
        Themes.Appliquer("bleu");
        var g = new FenetrePrincipale();
        Assert.Equal("clair", Themes.Actuel);
        Assert.Equal(Avalonia.Media.Color.Parse("#FFFFFF"), ((Avalonia.Media.ISolidColorBrush)Themes.Pinceau("hx.Fond")).Color);
        Assert.Equal(32, g.Vue.ParLigne);
        Assert.Equal(1111, g.Width);
        Assert.True(g.GetLogicalDescendants().OfType<CheckBox>().First().IsChecked);
        // Puts the bleu theme back after the test.
        Themes.Appliquer("bleu");
    }

    [AvaloniaFact]
    public async Task Inspecteur_petit_et_grand_boutiste()
    {
        var f = await Ouvrir();
        Touche(f, Key.Right);
        // Bytes 1 to 4 are 07 0E 15 1C. Read little-endian they make 0x1C150E07, and with the
        // CheckBox on, big-endian, they make 0x070E151C.
        Assert.Contains(0x1C150E07.ToString("N0", Format.Fr), Textes(f));
        f.GetLogicalDescendants().OfType<CheckBox>().First().IsChecked = true;
        Assert.Contains(0x070E151C.ToString("N0", Format.Fr), Textes(f));
    }

    [AvaloniaFact]
    public async Task Aide_et_a_propos()
    {
        var f = await Ouvrir();
        Touche(f, Key.F1);
        Assert.Contains("Cliquez sur un octet", Textes(Repondre(f, "OK")));
        Menu(f, "À propos");
        // The About dialog must show the name with Program.Version.
        Assert.Contains("Hexa Facile " + Program.Version, Textes(Repondre(f, "OK")));
    }
}
