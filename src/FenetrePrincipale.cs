/*
 * Builds the main window of a hex editor for files and disks, and runs it. The constructor creates
 * the menus, toolbar, hex view with its scroll bar, value inspector, partition list and status
 * bar, then connects their events. Only one Document is held at a time. Opening goes through
 * Ouvrir, which first closes the previous document through FermerDocument, and that step may ask
 * about unsaved changes in GarderChangements. After each edit, MettreAJourBoutons refreshes the
 * buttons and title, and through MettreAJourEtat it also refreshes the status bar and inspector.
 * Long copies and searches run one at a time through Tache, which uses the shared `tache` token
 * source. Disks open read-only, and ProposerEcriture is the only code path that turns that
 * protection off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace HexaFacile;

/// <summary>
/// La fenêtre principale : vue hexadécimale, inspecteur de valeurs, partitions, menus.
/// </summary>
internal sealed class FenetrePrincipale : Window
{
    /// <summary>
    /// User settings are loaded once in the constructor and written back whenever the theme, line
    /// width, byte order or last folder changes, and when the window closes.
    /// </summary>
    private readonly Reglages reglages;
    private readonly VueHexa vue;
    /// <summary>
    /// Vertical scroll bar handed to the view through vue.Barre; changes to its Value are forwarded
    /// to vue.DepuisBarre.
    /// </summary>
    private readonly ScrollBar barre;

    // --- état d'un document ------------------------------------------------
    private Document? doc;
    /// <summary>
    /// Toolbar buttons whose enabled state, visibility and text are recomputed by
    /// MettreAJourBoutons after each change.
    /// </summary>
    private readonly Button btnFichier, btnDisque, btnEnregistrer, btnAnnuler, btnRetablir, btnAller,
        btnChercher, btnSecteurAvant, btnSecteurApres, btnEcriture;
    /// <summary>
    /// One value cell per entry of Inspecteur.Noms, in the same order; MettreAJourInspecteur fills
    /// them by index from Inspecteur.Valeurs, so that result must not hold more entries than Noms.
    /// </summary>
    private readonly TextBlock[] valeurs;
    private readonly CheckBox chkGrand;
    private readonly StackPanel panPartitions;
    private readonly TextBlock lblSchema;
    private readonly Border grpPartitions;
    private readonly TextBlock lblPosition, lblSecteur, lblSelection, lblTaille, lblMode;
    private readonly ProgressBar progres;
    private readonly Button btnStop;
    /// <summary>
    /// Non-null only while a long job runs, so it also acts as a busy flag. The Stop button cancels
    /// it, FermerDocument requests cancellation before disposing the document, and Tache clears it
    /// when done.
    /// </summary>
    private CancellationTokenSource? tache;
    private readonly Grid accueil;
    private readonly Control zoneHexa;
    /// <summary>
    /// Last search request, reused by F3 and Shift+F3. Ouvrir resets it to null, so the next F3
    /// opens the search dialog again.
    /// </summary>
    private Fenetres.Demande? derniereRecherche;
    /// <summary>
    /// Set once the window is allowed to close, so that the Closing handler lets the following
    /// Close through without saving the size or asking again.
    /// </summary>
    private bool fermetureAcceptee;

    /// <summary>
    /// Toolbar button with tooltip text; `gras` makes the label semi-bold for the two main open
    /// actions.
    /// </summary>
    private static Button Bouton(string texte, string aide, bool gras = false)
    {
        var b = new Button
        {
            Content = texte,
            Margin = new Thickness(3),
            Padding = new Thickness(11, 6),
            FontWeight = gras ? FontWeight.SemiBold : FontWeight.Normal
        };
        ToolTip.SetTip(b, aide);
        return b;
    }

    /// <summary>
    /// Status-bar label in the muted colour, with right margin to space the labels apart in the
    /// WrapPanel.
    /// </summary>
    private static TextBlock Etat() => new TextBlock
    {
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(0, 0, 22, 0)
    }.Lier(TextBlock.ForegroundProperty, "hx.Doux");

    private static TextBlock Doux(string t) => new TextBlock
    {
        Text = t,
        TextWrapping = TextWrapping.Wrap,
        FontSize = 12
    }.Lier(TextBlock.ForegroundProperty, "hx.Doux");

    private static TextBlock Titre(string t) => new TextBlock
    {
        Text = t,
        FontWeight = FontWeight.SemiBold,
        FontSize = 14,
        Margin = new Thickness(0, 0, 0, 8)
    }.Lier(TextBlock.ForegroundProperty, "hx.Encre");

    /// <summary>
    /// Stacks the given controls in a border that has only a bottom rule, which separates the
    /// sections of the right-hand column.
    /// </summary>
    private static Border Groupe(params Control[] c)
    {
        var pile = new StackPanel();
        foreach (var x in c) pile.Children.Add(x);
        return new Border
        {
            Child = pile,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(0, 12, 0, 14)
        }.Lier(Border.BorderBrushProperty, "hx.Filet");
    }

    public FenetrePrincipale()
    {
        // Settings are read first, because the theme, window size, bytes per line and byte order
        // below all come from them.
        reglages = Reglages.Charger();
        Themes.Appliquer(reglages.Theme);
        vue = new VueHexa();
        barre = new ScrollBar { Orientation = Orientation.Vertical, AllowAutoHide = false };
        valeurs = new TextBlock[Inspecteur.Noms.Length];
        chkGrand = new CheckBox { Content = "Ordre inverse (grand-boutiste)" };
        panPartitions = new StackPanel { Spacing = 2 };
        lblSchema = Doux("");
        lblPosition = Etat();
        lblSecteur = Etat();
        lblSelection = Etat();
        lblTaille = Etat();
        lblMode = Etat();
        progres = new ProgressBar
        {
            Width = 180,
            Minimum = 0,
            Maximum = 1,
            IsVisible = false,
            VerticalAlignment = VerticalAlignment.Center
        };
        btnStop = new Button { Content = "Arrêter", IsVisible = false, Padding = new Thickness(10, 2) };

        Title = "Hexa Facile";
        // The saved size is used, but never below 1000 × 640; for example, a saved width of 800
        // opens at 1000.
        Width = Math.Max(1000, reglages.Largeur);
        Height = Math.Max(640, reglages.Hauteur);
        MinWidth = 960;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        this.Lier(BackgroundProperty, "hx.Fond");

        // If the icon asset cannot be loaded, the exception is swallowed and the window keeps its
        // default icon.
        try { Icon = new WindowIcon(Avalonia.Platform.AssetLoader.Open(
            new Uri("avares://HexaFacile/logo.png"), null)); } catch { }

        // --- la barre de menus ---------------------------------------------
        var menu = new Menu { Padding = new Thickness(4, 2) };
        // Menu items show their shortcuts as InputGesture; the same keys are also handled in
        // OnKeyDown.
        menu.Items.Add(Sous("_Fichier",
            Item("Ouvrir un fichier…", "Ctrl+O", OuvrirFichier),
            Item("Ouvrir un disque…", "Ctrl+D", OuvrirDisque),
            new Separator(),
            Item("Enregistrer", "Ctrl+S", Enregistrer),
            Item("Enregistrer une copie (ou l'image du disque)…", null, () => Copier(false)),
            Item("Enregistrer la sélection dans un fichier…", null, () => Copier(true)),
            Item("Écrire un fichier ici…", null, Importer),
            new Separator(),
            Item("Relire (oublier ce qui est en mémoire)", "F5", Relire),
            Item("Fermer", null, () => FermerDocument()),
            new Separator(),
            Item("Quitter", null, Close)));
        menu.Items.Add(Sous("_Édition",
            Item("Annuler", "Ctrl+Z", Annuler),
            Item("Rétablir", "Ctrl+Y", Retablir),
            new Separator(),
            Item("Copier en hexadécimal", "Ctrl+C", () => CopierPressePapiers(true)),
            Item("Copier en texte", "Ctrl+Shift+C", () => CopierPressePapiers(false)),
            Item("Coller (remplace les octets)", "Ctrl+V", Coller),
            new Separator(),
            Item("Tout sélectionner", "Ctrl+A", () => vue.Selectionner(0, doc == null ? 0 : doc.Longueur - 1)),
            Item("Sélectionner le secteur", "Ctrl+L", SelectionnerSecteur),
            Item("Remplir la sélection…", null, Remplir)));
        menu.Items.Add(Sous("_Aller",
            Item("Aller à…", "Ctrl+G", AllerA),
            Item("Rechercher…", "Ctrl+F", Rechercher),
            Item("Suivant", "F3", () => Suivant(false)),
            Item("Précédent", "Shift+F3", () => Suivant(true)),
            new Separator(),
            Item("Secteur précédent", "Ctrl+PageUp", () => Secteur(-1)),
            Item("Secteur suivant", "Ctrl+PageDown", () => Secteur(1)),
            Item("Début", "Ctrl+Home", () => vue.Aller(0, false, false)),
            Item("Fin", "Ctrl+End", () => vue.Aller(doc == null ? 0 : doc.Longueur - 1, false, false))));
        menu.Items.Add(Sous("_Aide",
            Item("Comment ça marche", "F1", Aide),
            Item("À propos", null, () => Fenetres.Info(this, "Hexa Facile " + Program.Version + "\nÉditeur hexadécimal pour fichiers et disques, avec accès direct aux secteurs.\n\nLes logiciels de Cynovia"))));
        menu.Lier(BackgroundProperty, "hx.Barre");

        // Le menu Affichage : couleurs, octets par ligne, séparation des secteurs.
        var affichage = new MenuItem { Header = "Affich_age" };
        var itemsTheme = new List<MenuItem>();
        // One radio item per theme. A click applies the theme, stores Themes.Actuel (the value
        // actually in force after applying) and saves the settings.
        foreach (var (code, nom) in Themes.Liste)
        {
            var m = new MenuItem
            {
                Header = "Couleurs : " + nom,
                ToggleType = MenuItemToggleType.Radio,
                GroupName = "theme",
                IsChecked = code == Themes.Actuel
            };
            m.Click += (_, _) =>
            {
                Themes.Appliquer(code);
                reglages.Theme = Themes.Actuel;
                reglages.Enregistrer();
                // Check marks are set by hand, so exactly one theme item stays checked after each
                // click.
                foreach (var x in itemsTheme) x.IsChecked = x == m;
            };
            itemsTheme.Add(m);
            affichage.Items.Add(m);
        }

        affichage.Items.Add(new Separator());

        var itemsLigne = new List<MenuItem>();
        // Radio items for 8, 16 or 32 bytes per line; the choice is saved, then given to the view.
        foreach (var n in new[] { 8, 16, 32 })
        {
            var m = new MenuItem
            {
                Header = n + " octets par ligne",
                ToggleType = MenuItemToggleType.Radio,
                GroupName = "ligne",
                IsChecked = n == reglages.OctetsParLigne
            };
            m.Click += (_, _) =>
            {
                reglages.OctetsParLigne = n;
                reglages.Enregistrer();
                vue.ChangerParLigne(n);
                // InvalidateMeasure makes the view lay itself out again for the new row width.
                vue.InvalidateMeasure();
                foreach (var x in itemsLigne) x.IsChecked = x == m;
            };
            itemsLigne.Add(m);
            affichage.Items.Add(m);
        }

        affichage.Items.Add(new Separator());
        var lignes = new MenuItem
        {
            Header = "Ligne entre les secteurs",
            ToggleType = MenuItemToggleType.CheckBox,
            IsChecked = true
        };
        lignes.Click += (_, _) =>
        {
            // After the flag is flipped, the check mark is copied back from the view, so the menu
            // and the view cannot disagree.
            vue.LignesSecteurs = !vue.LignesSecteurs;
            lignes.IsChecked = vue.LignesSecteurs;
            vue.Redessiner();
        };
        affichage.Items.Add(lignes);

        // Index 3 places Affichage after Fichier, Édition and Aller, and before Aide.
        menu.Items.Insert(3, affichage);

        // A saved value other than 8, 16 or 32 falls back to 16; for example, 20 becomes 16 before
        // the view is set.
        if (!new[] { 8, 16, 32 }.Contains(reglages.OctetsParLigne)) reglages.OctetsParLigne = 16;
        vue.ChangerParLigne(reglages.OctetsParLigne);

        // --- la barre d'outils ---------------------------------------------
        btnFichier = Bouton("Ouvrir un fichier", "Ouvrir n'importe quel fichier, même très gros (Ctrl+O)", true);
        btnDisque = Bouton("Ouvrir un disque", "Lire les secteurs d'un disque ou d'un lecteur (Ctrl+D)", true);
        btnEnregistrer = Bouton("Enregistrer", "Écrire les changements (Ctrl+S)");
        btnAnnuler = Bouton("↶ Annuler", "Annuler (Ctrl+Z)");
        btnRetablir = Bouton("↷ Rétablir", "Rétablir (Ctrl+Y)");
        btnAller = Bouton("Aller à…", "Aller à une position ou un secteur (Ctrl+G)");
        btnChercher = Bouton("Rechercher…", "Chercher du texte ou des octets (Ctrl+F, puis F3)");
        btnSecteurAvant = Bouton("◀ Secteur", "Secteur précédent (Ctrl+Page précédente)");
        btnSecteurApres = Bouton("Secteur ▶", "Secteur suivant (Ctrl+Page suivante)");
        btnEcriture = Bouton("Lecture seule", "Le disque est protégé. Cliquez pour permettre la modification.");
        btnFichier.Click += (_, _) => OuvrirFichier();
        btnDisque.Click += (_, _) => OuvrirDisque();
        btnEnregistrer.Click += (_, _) => Enregistrer();
        btnAnnuler.Click += (_, _) => Annuler();
        btnRetablir.Click += (_, _) => Retablir();
        btnAller.Click += (_, _) => AllerA();
        btnChercher.Click += (_, _) => Rechercher();
        btnSecteurAvant.Click += (_, _) => Secteur(-1);
        btnSecteurApres.Click += (_, _) => Secteur(1);
        btnEcriture.Click += (_, _) => BasculerEcriture();
        // Enregistrer uses the accent colour with white text so it stands out from the other
        // buttons.
        btnEnregistrer.Background = Themes.Accent;
        btnEnregistrer.Foreground = Brushes.White;

        var barreOutils = new WrapPanel { Margin = new Thickness(6, 4) };
        foreach (var b in new Control[] { btnFichier, btnDisque, btnEnregistrer, Sep(),
                                          btnAnnuler, btnRetablir, Sep(),
                                          btnAller, btnChercher, btnSecteurAvant, btnSecteurApres })
            barreOutils.Children.Add(b);

        // Le bouton lecture seule / modification, à droite.
        var pourEcriture = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(6, 7, 10, 4),
            VerticalAlignment = VerticalAlignment.Top
        };
        pourEcriture.Children.Add(btnEcriture);

        // The toolbar fills the star column, and the read-only/write toggle sits in the auto-sized
        // column on the right.
        var ligne = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        ligne.Children.Add(barreOutils);
        Grid.SetColumn(pourEcriture, 1);
        ligne.Children.Add(pourEcriture);

        var barres = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = new StackPanel { Children = { menu, ligne } }
        }.Lier(Border.BackgroundProperty, "hx.Barre").Lier(Border.BorderBrushProperty, "hx.Filet");

        // --- la vue hexadécimale -------------------------------------------
        vue.Barre = barre;
        // Any change to the scroll bar's Value, from the user or otherwise, is forwarded to the
        // view as a new scroll position.
        barre.PropertyChanged += (_, e) =>
        {
            if (e.Property == RangeBase.ValueProperty) vue.DepuisBarre(barre.Value);
        };
        // Cursor moves refresh the status bar; edits refresh the buttons, which in turn refresh
        // the status bar. A write refused in read-only mode offers unlocking without awaiting the
        // dialog.
        vue.Deplace += MettreAJourEtat;
        vue.Modifie += MettreAJourBoutons;
        vue.EcritureRefusee += () => _ = ProposerEcriture();

        var zone = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        zone.Children.Add(vue);
        Grid.SetColumn(barre, 1);
        zone.Children.Add(barre);
        zoneHexa = zone;

        // --- l'inspecteur (à droite) ---------------------------------------
        var tableau = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        // One row per inspector name: the name on the left in the muted colour, and the value on
        // the right.
        for (int i = 0; i < Inspecteur.Noms.Length; i++)
        {
            tableau.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var n = new TextBlock
            {
                Text = Inspecteur.Noms[i],
                FontSize = 12,
                Margin = new Thickness(0, 2, 10, 2),
                VerticalAlignment = VerticalAlignment.Top
            };
            n.Lier(TextBlock.ForegroundProperty, "hx.Doux");
            // SelectableTextBlock lets the user select and copy a decoded value; a monospace font
            // keeps digits aligned.
            valeurs[i] = new SelectableTextBlock
            {
                FontSize = 12.5,
                Margin = new Thickness(0, 2),
                TextWrapping = TextWrapping.Wrap,
                FontFamily = new FontFamily("Cascadia Mono, Consolas, Menlo, monospace")
            };
            valeurs[i].Lier(TextBlock.ForegroundProperty, "hx.Encre");
            Grid.SetRow(n, i);
            Grid.SetRow(valeurs[i], i);
            Grid.SetColumn(valeurs[i], 1);
            tableau.Children.Add(n);
            tableau.Children.Add(valeurs[i]);
        }

        chkGrand.IsChecked = reglages.GrandBoutiste;
        // Changing the byte order saves the setting and decodes the bytes under the cursor again
        // right away.
        chkGrand.IsCheckedChanged += (_, _) =>
        {
            reglages.GrandBoutiste = chkGrand.IsChecked == true;
            reglages.Enregistrer();
            MettreAJourInspecteur();
        };

        grpPartitions = Groupe(Titre("Partitions"), lblSchema, panPartitions);
        // The partition section stays hidden until a disk is opened.
        grpPartitions.IsVisible = false;

        // L'écran d'accueil, quand rien n'est ouvert.
        var btnAccueilFichier = new Button
        {
            Content = "Ouvrir un fichier",
            FontSize = 16,
            FontWeight = FontWeight.SemiBold,
            Padding = new Thickness(22, 12),
            Background = Themes.Accent,
            Foreground = Brushes.White
        };
        var btnAccueilDisque = new Button
        {
            Content = "Ouvrir un disque",
            FontSize = 16,
            FontWeight = FontWeight.SemiBold,
            Padding = new Thickness(22, 12)
        };
        btnAccueilFichier.Click += (_, _) => OuvrirFichier();
        btnAccueilDisque.Click += (_, _) => OuvrirDisque();

        // The welcome screen shares the grid cell with the hex zone. It is added after it in
        // `corps`, so it covers the zone until Ouvrir hides it; FermerDocument shows it again.
        accueil = new Grid
        {
            Children =
            {
                new StackPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Spacing = 14,
                    Children =
                    {
                        new TextBlock { Text = "Hexa Facile", FontSize = 30, FontWeight = FontWeight.Bold,
                                        HorizontalAlignment = HorizontalAlignment.Center }
                        .Lier(TextBlock.ForegroundProperty, "hx.Encre"),
                        new TextBlock { Text = "Voir et changer chaque octet d'un fichier, ou chaque secteur d'un disque.", FontSize = 14,
                                        HorizontalAlignment = HorizontalAlignment.Center }
                        .Lier(TextBlock.ForegroundProperty, "hx.Doux"),
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 12,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            Margin = new Thickness(0, 10, 0, 0),
                            Children = { btnAccueilFichier, btnAccueilDisque }
                        },
                        new TextBlock { Text = "Vous pouvez aussi glisser un fichier dans la fenêtre.", FontSize = 12,
                                        HorizontalAlignment = HorizontalAlignment.Center }
                        .Lier(TextBlock.ForegroundProperty, "hx.Doux")
                    }
                }
            }
        }.Lier(Panel.BackgroundProperty, "hx.Vue");

        var corps = new Grid();
        corps.Children.Add(zone);
        corps.Children.Add(accueil);

        var colonne = new ScrollViewer
        {
            Content = new StackPanel
            {
                Margin = new Thickness(16, 4, 16, 10),
                Children =
                {
                    Groupe(Titre("Valeur sous le curseur"), chkGrand,
                           new Border { Height = 6 }, tableau),
                    grpPartitions
                }
            }
        }.Lier(BackgroundProperty, "hx.Colonne");

        // Three columns: the hex area, a 5-pixel splitter to resize it, and the 340-pixel
        // inspector column.
        var principal = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,5,340"),
            Children =
            {
                corps,
                new GridSplitter
                {
                    ResizeDirection = GridResizeDirection.Columns
                }.Lier(BackgroundProperty, "hx.Filet")
            }
        };
        // The splitter was added through the initializer, so its column is set afterwards by
        // index.
        Grid.SetColumn(principal.Children[1], 1);
        principal.Children.Add(colonne);
        Grid.SetColumn(colonne, 2);

        // --- la barre d'état -----------------------------------------------
        btnStop.Click += (_, _) => tache?.Cancel();
        var etat = new Border
        {
            Padding = new Thickness(12, 5),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Child = new DockPanel
            {
                Children =
                {
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        [DockPanel.DockProperty] = Avalonia.Controls.Dock.Right,
                        Children = { progres, btnStop }
                    },
                    new WrapPanel
                    {
                        Children = { lblPosition, lblSecteur, lblSelection, lblTaille, lblMode }
                    }
                }
            }
        };
        etat.Lier(BackgroundProperty, "hx.Barre");
        etat.Lier(Border.BorderBrushProperty, "hx.Filet");

        // Menu and toolbar dock at the top and the status bar at the bottom; `principal`, added
        // last, fills the space left over.
        var racine = new DockPanel();
        DockPanel.SetDock(barres, Avalonia.Controls.Dock.Top);
        DockPanel.SetDock(etat, Avalonia.Controls.Dock.Bottom);
        racine.Children.Add(barres);
        racine.Children.Add(etat);
        racine.Children.Add(principal);
        Content = racine;

        // Glisser-déposer d'un fichier dans la fenêtre.
        DragDrop.SetAllowDrop(this, true);
        // Takes the first dropped item that has a local path. A folder or a missing path fails
        // File.Exists and is ignored. Dropped items always open as files, never as disks.
        AddHandler(DragDrop.DropEvent, async (_, e) =>
        {
            var p = e.Data.GetFiles()?.Select(x => x.TryGetLocalPath()).FirstOrDefault(x => x != null);
            if (p == null || !File.Exists(p)) return;
            try { await Ouvrir(new FichierSource(p)); }
            catch (Exception ex) { await Fenetres.Info(this, "Impossible d'ouvrir ce fichier :\n" + ex.Message); }
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);

        // Fermeture : on demande ce qu'il faut faire des changements non enregistrés.
        Closing += async (_, e) =>
        {
            // Once the close has been accepted, the handler does nothing more, so the Close issued
            // below goes through.
            if (fermetureAcceptee) return;
            reglages.Largeur = Width;
            reglages.Hauteur = Height;
            reglages.Enregistrer();
            // The close is cancelled before the first await, because an async handler returns to
            // the caller at that await and a later Cancel would come too late. The window then
            // closes again only if the changes are saved or discarded.
            if (doc?.Modifie != true) return;
            e.Cancel = true;
            if (await GarderChangements()) { fermetureAcceptee = true; Close(); }
        };

        // Starts in the no-document state: buttons disabled and "Aucun fichier ouvert" in the
        // status bar.
        MettreAJourBoutons();
        MettreAJourEtat();
    }

    private static Border Sep() => new Border
    {
        Width = 1,
        Margin = new Thickness(6, 8)
    }.Lier(Border.BackgroundProperty, "hx.Filet");

    /// <summary>
    /// Builds a top-level menu from its items in the order given.
    /// </summary>
    private static MenuItem Sous(string titre, params Control[] items)
    {
        var m = new MenuItem { Header = titre };
        foreach (var i in items) m.Items.Add(i);
        return m;
    }

    /// <summary>
    /// The shortcut text is parsed into a KeyGesture for display; the click runs the action.
    /// </summary>
    private static MenuItem Item(string titre, string? raccourci, Action action)
    {
        var m = new MenuItem { Header = titre };
        if (raccourci != null) m.InputGesture = KeyGesture.Parse(raccourci);
        m.Click += (_, _) => action();
        return m;
    }

    // --- raccourcis ----------------------------------------------------------
    protected override void OnKeyDown(KeyEventArgs e)
    {
        // The base handler, and any focused child such as the hex view, get the key first; a key
        // they already handled is left alone.
        base.OnKeyDown(e);
        if (e.Handled) return;
        var m = e.KeyModifiers;
        // Control or Meta both count as Ctrl, so the Command key works the same on macOS.
        bool ctrl = (m & (KeyModifiers.Control | KeyModifiers.Meta)) != 0;
        bool shift = (m & KeyModifiers.Shift) != 0;

        // The first matching arm wins. Ctrl+Shift+Z also redoes. Ctrl+C copies as hex unless the
        // caret is in the text column, while Ctrl+Shift+C always copies as text. Ctrl+PageUp and
        // Ctrl+PageDown ignore Shift.
        Action? a = e.Key switch
        {
            Key.O when ctrl && !shift => OuvrirFichier,
            Key.D when ctrl && !shift => OuvrirDisque,
            Key.S when ctrl && !shift => Enregistrer,
            Key.Z when ctrl && !shift => Annuler,
            Key.Y when ctrl && !shift => Retablir,
            Key.Z when ctrl && shift => Retablir,
            Key.G when ctrl && !shift => AllerA,
            Key.F when ctrl && !shift => Rechercher,
            Key.F3 when !ctrl && !shift => () => Suivant(false),
            Key.F3 when !ctrl && shift => () => Suivant(true),
            Key.C when ctrl && !shift => () => CopierPressePapiers(!vue.ZoneTexte),
            Key.C when ctrl && shift => () => CopierPressePapiers(false),
            Key.V when ctrl && !shift => Coller,
            Key.A when ctrl && !shift => () => vue.Selectionner(0, doc == null ? 0 : doc.Longueur - 1),
            Key.L when ctrl && !shift => SelectionnerSecteur,
            Key.PageUp when ctrl => () => Secteur(-1),
            Key.PageDown when ctrl => () => Secteur(1),
            Key.F5 when !ctrl && !shift => Relire,
            Key.F1 when !ctrl && !shift => Aide,
            _ => null
        };
        // Only a recognised shortcut marks the event handled.
        if (a == null) return;
        e.Handled = true;
        a();
    }

    // --- ouvrir --------------------------------------------------------------
    private async void OuvrirFichier()
    {
        var options = new FilePickerOpenOptions
        {
            Title = "Ouvrir un fichier",
            AllowMultiple = false,
        };
        // The picker starts in the last folder used, but only if that folder still exists.
        if (Directory.Exists(reglages.Dossier))
            options.SuggestedStartLocation = await StorageProvider.TryGetFolderFromPathAsync(reglages.Dossier);

        var f = (await StorageProvider.OpenFilePickerAsync(options)).FirstOrDefault();
        string? chemin = f?.TryGetLocalPath();
        if (chemin == null) return;
        // The folder is remembered as soon as a file is picked, even if opening it then fails.
        reglages.Dossier = Path.GetDirectoryName(chemin);
        reglages.Enregistrer();
        try { await Ouvrir(new FichierSource(chemin)); }
        catch (Exception ex) { await Fenetres.Info(this, "Impossible d'ouvrir ce fichier :\n" + ex.Message); }
    }

    /// <summary>Ouverture d'un chemin, fichier ou disque.</summary>
    public async Task OuvrirChemin(string chemin)
    {
        try
        {
            // A path starting with \\.\ is a device path and opens as a disk. Its display name is
            // the rest of the path, with "PhysicalDrive" turned into "Disque ", so
            // \\.\PhysicalDrive1 shows as "Disque 1".
            if (chemin.StartsWith(@"\\.\"))
                await Ouvrir(new DisqueSource(chemin, chemin[4..].Replace("PhysicalDrive", "Disque ")));
            else
                await Ouvrir(new FichierSource(chemin));
        }
        catch (Exception ex) { await Fenetres.Info(this, "Impossible d'ouvrir :\n" + ex.Message); }
    }

    private async void OuvrirDisque()
    {
        // Raw disk access is offered on Windows only; on other systems a message is shown and
        // nothing opens.
        if (!OperatingSystem.IsWindows())
        {
            await Fenetres.Info(this, "L'accès direct aux disques n'existe pour l'instant que sur Windows.");
            return;
        }
        var d = await Fenetres.ChoisirDisque(this);
        if (d == null) return;
        // Access denied from a non-administrator run leads to an offer to relaunch elevated with
        // `--disque` and the disk path. Unsaved changes are settled first, and this window closes
        // only if the relaunch reports success.
        try { await Ouvrir(new DisqueSource(d.Chemin, d.Nom)); }
        catch (UnauthorizedAccessException)
        {
            if (Disques.EstAdministrateur())
            {
                await Fenetres.Info(this, "Windows refuse l'accès à ce disque, même en administrateur.");
                return;
            }
            if (!await Fenetres.Question(this,
                    "Pour lire les secteurs d'un disque, Windows demande qu'Hexa Facile soit lancé en administrateur.\n\nLe relancer en administrateur et ouvrir « " + d.Nom + " » ?",
                    "Relancer en administrateur", "Annuler", risque: false)) return;
            if (doc?.Modifie == true && !await GarderChangements()) return;
            if (Disques.RelancerEnAdministrateur("--disque \"" + d.Chemin + "\"")) { fermetureAcceptee = true; Close(); }
        }
        catch (Exception ex) { await Fenetres.Info(this, "Impossible d'ouvrir ce disque :\n" + ex.Message); }
    }

    private async Task Ouvrir(ISource source)
    {
        // If the user cancels closing the current document, the new source is disposed, because
        // nothing else will hold it.
        if (await FermerDocument() == false) { source.Dispose(); return; }
        doc = new Document(source);
        // Read-only mode follows the source type: disks start protected and files start editable.
        vue.LectureSeule = source.EstDisque;  // Un disque s'ouvre toujours protégé.
        vue.Ouvrir(doc);
        accueil.IsVisible = false;
        Title = "Hexa Facile — " + source.Nom;
        // An old search must not be repeated on a different document.
        derniereRecherche = null;
        await LirePartitions();
        MettreAJourBoutons();
        vue.Focus();
    }

    private async Task LirePartitions()
    {
        panPartitions.Children.Clear();
        // `doc` is set by Ouvrir before this runs. The section is shown only for disks.
        grpPartitions.IsVisible = doc!.Source.EstDisque;
        if (!doc.Source.EstDisque) return;

        // The partition table is read on the thread pool. Any exception turns into an "Illisible"
        // text with an empty list, so the panel shows the error instead of failing.
        var (schema, parts) = await Task.Run(() =>
        {
            try { return Partitions.Lire(doc!); }
            catch (Exception ex) { return ("Illisible : " + ex.Message, new List<Partition>()); }
        });
        // The prefix tells a volume ("Lecteur") apart from a whole disk with a partition table
        // ("Table").
        lblSchema.Text = (doc.Source.EstVolume ? "Lecteur : " : "Table : ") + schema;

        foreach (var p in parts)
        {
            var b = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(8, 5),
                Margin = new Thickness(0, 2)
            };
            var boite = new StackPanel();
            boite.Children.Add(new TextBlock
            {
                Text = p.Nom + " · " + p.Type,
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            boite.Children.Add(new TextBlock
            {
                Text = "secteur " + Format.Nombre(p.Debut) + " · " + Format.Taille(p.Secteurs * doc.TailleSecteur),
                FontSize = 11.5
            }.Lier(TextBlock.ForegroundProperty, "hx.Doux"));
            b.Content = boite;
            ToolTip.SetTip(b, "Aller au premier secteur de cette partition");
            // The first byte of the partition is its first sector times the sector size; for
            // example, sector 2048 with 512-byte sectors gives byte 1 048 576. It is computed
            // once, outside the click handler.
            long debut = p.Debut * doc.TailleSecteur;
            b.Click += (_, _) => { vue.Aller(debut, false, true); vue.Focus(); };
            panPartitions.Children.Add(b);
        }
    }

    /// <summary>
    /// Ferme le document courant (en demandant pour les changements non enregistrés).
    /// Retourne false si l'utilisateur a annulé.
    /// </summary>
    private async Task<bool> FermerDocument()
    {
        // With no document there is nothing to close, and the result is true.
        if (doc == null) return true;
        // The user is asked only when there are unsaved changes; a refusal leaves everything open
        // and returns false.
        if (doc.Modifie && !await GarderChangements()) return false;
        // Cancellation of a running copy or search is requested before the document it reads is
        // disposed.
        tache?.Cancel();
        doc.Dispose();
        doc = null;
        vue.Ouvrir(null);
        accueil.IsVisible = true;
        grpPartitions.IsVisible = false;
        Title = "Hexa Facile";
        MettreAJourBoutons();
        MettreAJourEtat();
        return true;
    }

    /// <summary>
    /// Demande quoi faire des changements non enregistrés.
    /// Retourne false si l'utilisateur revient aux octets (annulation).
    /// </summary>
    private async Task<bool> GarderChangements()
    {
        // 0 means Annuler, and it is also the result if the dialog is closed without pressing a
        // button.
        int choix = 0;
        var f = new Window
        {
            Title = "Hexa Facile",
            Width = 480,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false
        }.Lier(BackgroundProperty, "hx.Fond");
        // Local helper that hides the static Bouton. Each button stores its code in `choix` and
        // closes the dialog.
        Button Bouton(string t, int v, bool principal = false)
        {
            var b = new Button { Content = t, MinWidth = 100, HorizontalContentAlignment = HorizontalAlignment.Center };
            if (principal) { b.Background = Themes.Accent; b.Foreground = Brushes.White; }
            b.Click += (_, _) => { choix = v; f.Close(); };
            return b;
        }
        f.Content = new StackPanel
        {
            Margin = new Thickness(24, 20),
            Children =
            {
                new TextBlock
                {
                    // The count comes from doc.Modifs, the same collection shown in the status
                    // bar.
                    Text = Format.Nombre(doc!.Modifs.Count) + " octet(s) changé(s) dans « " + doc.Source.Nom + " » ne sont pas enregistrés.",
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 14
                }.Lier(TextBlock.ForegroundProperty, "hx.Encre"),
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Margin = new Thickness(0, 18, 0, 0),
                    Children = { Bouton("Annuler", 0), Bouton("Ne pas enregistrer", 2), Bouton("Enregistrer", 1, principal: true) }
                }
            }
        };
        await f.ShowDialog(this);
        // 0 keeps the document. 2 discards the changes. 1 returns the result of saving, so a
        // refused or failed save also keeps the document open.
        if (choix == 0) return false;
        if (choix == 2) return true;
        return await EnregistrerMaintenant();
    }

    // --- enregistrer ---------------------------------------------------------
    private async void Enregistrer()
    {
        // Does nothing with no document or no pending changes.
        if (doc?.Modifie != true) return;
        await EnregistrerMaintenant();
    }

    private async Task<bool> EnregistrerMaintenant()
    {
        // Writing to a disk needs one more confirmation, showing how many sectors will be written;
        // a refusal returns false without writing.
        if (doc!.Source.EstDisque)
        {
            int n = doc.SecteursAEcrire();
            if (!await Fenetres.Question(this,
                    $"Écrire {Format.Nombre(n)} secteur(s) directement sur « {doc.Source.Nom} » ?\n\n"
                    + "C'est définitif : un mauvais octet peut rendre le disque ou ses fichiers illisibles. Pensez à garder une copie des secteurs avant (Fichier → Enregistrer la sélection).",
                    "Écrire sur le disque", "Annuler", risque: true)) return false;
        }
        try
        {
            // The actual write runs on the thread pool so the window stays responsive.
            await Task.Run(doc.Enregistrer);
            vue.Redessiner();
            MettreAJourBoutons();
            MettreAJourEtat();
            return true;
        }
        catch (Exception ex)
        {
            // On failure the document is read again from its source and redrawn before the error
            // appears; false tells callers such as GarderChangements that nothing was saved.
            doc.Rafraichir();
            vue.Redessiner();
            await Fenetres.Info(this, "L'enregistrement a échoué :\n" + ex.Message + "\n\nVos changements sont toujours là (en orange).");
            return false;
        }
    }

    // --- lecture seule / écriture --------------------------------------------
    private async void BasculerEcriture()
    {
        // The toggle applies only to disks.
        if (doc == null || !doc.Source.EstDisque) return;
        // Going back to read-only needs no confirmation; unlocking always goes through
        // ProposerEcriture.
        if (!vue.LectureSeule) { vue.LectureSeule = true; MettreAJourBoutons(); return; }
        await ProposerEcriture();
    }

    private async Task ProposerEcriture()
    {
        // Only a disk still in read-only mode triggers the question. Callers check
        // vue.LectureSeule afterwards to learn whether the user agreed; files are never read-only
        // here, so they pass straight through.
        if (doc == null || !doc.Source.EstDisque || !vue.LectureSeule) return;
        if (!await Fenetres.Question(this,
                "Permettre la modification de ce disque ?\n\n"
                + "Rien n'est écrit tant que vous n'enregistrez pas : les octets changés restent en orange et peuvent être annulés. "
                + "À l'enregistrement, Hexa Facile vous redemandera.",
                "Permettre la modification", "Garder en lecture seule", risque: false)) return;
        vue.LectureSeule = false;
        MettreAJourBoutons();
        vue.Focus();
    }

    // --- copier / importer ---------------------------------------------------
    private async void Copier(bool selection)
    {
        if (doc == null) return;
        // For a selection, the copy starts at its first byte and is at least 1 byte long;
        // otherwise it covers the whole document from offset 0.
        long debut = selection ? vue.SelDebut : 0;
        long longueur = selection ? Math.Max(1, vue.SelLongueur) : doc.Longueur;
        if (selection && !vue.ASelection)
        {
            await Fenetres.Info(this, "Choisissez d'abord des octets (glisser avec la souris, ou Maj + flèches).");
            return;
        }
        // Suggested names: a selection of "data.bin" starting at 0x1F400 gives "data-1F400.bin", a
        // disk gives its cleaned name plus ".img", and a file gives "copie de " plus its name.
        string suggestion = selection
            ? Path.GetFileNameWithoutExtension(doc.Source.Nom) + "-" + debut.ToString("X") + ".bin"
            : (doc.Source.EstDisque ? Nettoyer(doc.Source.Nom) + ".img" : "copie de " + doc.Source.Nom);

        var f = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = selection ? "Enregistrer la sélection" : "Enregistrer une copie",
            SuggestedFileName = suggestion
        });
        string? chemin = f?.TryGetLocalPath();
        if (chemin == null) return;
        // For files, the target is compared with the open file's full path, ignoring case; the
        // open file cannot be copied over itself.
        if (!doc.Source.EstDisque &&
            string.Equals(Path.GetFullPath(chemin), doc.Source.Chemin, StringComparison.OrdinalIgnoreCase))
        {
            await Fenetres.Info(this, "Choisissez un autre fichier que celui qui est ouvert (utilisez Enregistrer pour lui).");
            return;
        }

        // Tache refuse tant qu'une autre tâche tourne : rien n'est écrit, et le fichier choisi,
        // peut-être un fichier existant, ne doit pas être effacé.
        if (tache != null) return;
        // The copy runs through Tache with progress. A success reports the size and any unreadable
        // sectors that were filled with zeros.
        bool ok = await Tache("Copie de " + Format.Taille(longueur), (p, t) => doc.Copier(debut, longueur, chemin, p, t));
        if (ok)
            await Fenetres.Info(this, "Enregistré : " + chemin + "\n" + Format.Taille(longueur)
                + (doc.SecteursIllisibles > 0
                   ? "\n\n" + Format.Nombre(doc.SecteursIllisibles) + " secteur(s) illisible(s) remplacés par des zéros."
                   : ""));
        else
        {
            // After a failed or cancelled copy the partial output file is deleted; an error while
            // deleting is ignored.
            try { File.Delete(chemin); } catch { }
        }
    }

    /// <summary>
    /// Replaces each character that is invalid in a file name on the current system with '-', then
    /// trims; on Windows "Disque C:" becomes "Disque C-".
    /// </summary>
    private static string Nettoyer(string n) =>
        string.Concat(n.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c)).Trim();

    private async void Importer()
    {
        if (doc == null) return;
        // In read-only mode the user is offered write access first; if they refuse, the import
        // stops.
        if (vue.LectureSeule)
        {
            await ProposerEcriture();
            if (vue.LectureSeule) return;
        }
        var fs = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        { Title = "Fichier à écrire à la position du curseur", AllowMultiple = false });
        string? chemin = fs.FirstOrDefault()?.TryGetLocalPath();
        if (chemin == null) return;

        long longueur = new FileInfo(chemin).Length;
        // The whole file is read into memory, so it is limited to 64 × 1024 × 1024 = 67 108 864
        // bytes.
        if (longueur > 64 * 1024 * 1024)
        {
            await Fenetres.Info(this, "Ce fichier est trop gros pour être écrit ici d'un coup (64 Mo au plus).");
            return;
        }
        // Room from the cursor to the end; for example, length 1000 with the cursor at 990 leaves
        // 10 bytes.
        long place = doc.Longueur - vue.Curseur;
        if (longueur > place && !await Fenetres.Question(this,
                $"Le fichier fait {Format.Taille(longueur)} mais il ne reste que {Format.Taille(place)} jusqu'à la fin. Écrire seulement le début ?",
                "Oui", "Non"))
            return;

        byte[] octets = await File.ReadAllBytesAsync(chemin);
        long depart = vue.Curseur;
        // Only as many bytes as fit are taken, each paired with its absolute offset, and all are
        // passed to a single Changer call.
        doc.Changer(octets.Take((int)Math.Min(octets.Length, place))
            .Select((b, i) => (depart + i, b)));
        // The written range is selected so the user sees what changed.
        vue.Selectionner(depart, depart + Math.Min(octets.Length, place) - 1);
        MettreAJourBoutons();
    }

    private void Relire()
    {
        if (doc == null) return;
        // Reads the bytes from the source again and redraws; F5 triggers it.
        doc.Rafraichir();
        vue.Redessiner();
        MettreAJourEtat();
    }

    // --- annuler / copier au presse-papiers ----------------------------------
    private void Annuler()
    {
        if (doc == null) return;
        // Annuler returns the offset of the undone change, or a negative value when there is
        // nothing to undo; the view jumps there only in the first case.
        long p = doc.Annuler();
        if (p >= 0) vue.Aller(p, false, false);
        vue.Redessiner();
        MettreAJourBoutons();
    }

    private void Retablir()
    {
        if (doc == null) return;
        // Same contract as Annuler: a non-negative result is the offset to show.
        long p = doc.Retablir();
        if (p >= 0) vue.Aller(p, false, false);
        vue.Redessiner();
        MettreAJourBoutons();
    }

    private async void CopierPressePapiers(bool hexa)
    {
        if (doc == null || Clipboard == null) return;
        // With no selection, SelLongueur is 0, and Max(1, …) copies the single byte at SelDebut.
        long debut = vue.SelDebut;
        long longueur = Math.Max(1, vue.SelLongueur);
        // Clipboard copies are limited to 16 MiB, since the bytes and their text are built in
        // memory.
        if (longueur > 16 * 1024 * 1024)
        {
            await Fenetres.Info(this, "La sélection est trop grosse pour le presse-papiers (16 Mo au plus). Utilisez « Enregistrer la sélection ».");
            return;
        }
        var b = new byte[longueur];
        doc.LirePlage(debut, b, (int)longueur);
        // Hex gives two digits per byte separated by spaces, so {0x41, 0x0A} becomes "41 0A". Text
        // maps each byte to one Latin-1 character and shows NUL bytes as '.'.
        string texte = hexa ? string.Join(" ", b.Select(x => x.ToString("X2"))) : Encoding.Latin1.GetString(b).Replace('\0', '.');
        await Clipboard.SetTextAsync(texte);
    }

    private async void Coller()
    {
        if (doc == null || Clipboard == null) return;
        if (vue.LectureSeule)
        {
            await ProposerEcriture();
            if (vue.LectureSeule) return;
        }
        string texte = await Clipboard.GetTextAsync() ?? "";
        // An empty clipboard changes nothing.
        if (texte == "") return;
        // In the hex column the text is first parsed as hex; if the caret is in the text column,
        // or the parse gives null, the UTF-8 bytes of the text are pasted instead.
        byte[]? octets = vue.ZoneTexte ? null : Format.LireHexa(texte);
        octets ??= Encoding.UTF8.GetBytes(texte);

        // Pasting overwrites from the start of the selection if there is one, otherwise from the
        // cursor.
        long depart = vue.ASelection ? vue.SelDebut : vue.Curseur;
        // The count is cut at the end of the document; for example, 10 bytes with 4 left writes 4.
        int n = (int)Math.Min(octets.Length, doc.Longueur - depart);
        doc.Changer(octets.Take(n).Select((b, i) => (depart + i, b)));
        // The cursor moves just past the pasted bytes, but never past the last byte.
        vue.Aller(Math.Min(doc.Longueur - 1, depart + n), false, false);
        MettreAJourBoutons();
    }

    private async void Remplir()
    {
        if (doc == null) return;
        if (!vue.ASelection)
        {
            await Fenetres.Info(this, "Choisissez d'abord les octets à remplir.");
            return;
        }
        // The size is checked before asking to unlock the disk, so a selection that is too big
        // never triggers the question.
        if (vue.SelLongueur > 64 * 1024 * 1024)
        {
            await Fenetres.Info(this, "La sélection est trop grosse (64 Mo au plus).");
            return;
        }
        if (vue.LectureSeule)
        {
            await ProposerEcriture();
            if (vue.LectureSeule) return;
        }
        var motif = await Fenetres.Remplir(this, vue.SelLongueur);
        if (motif == null) return;
        long debut = vue.SelDebut, longueur = vue.SelLongueur;
        // The pattern repeats over the selection: byte i gets motif[i % motif.Length], so {AA, BB}
        // over 5 bytes gives AA BB AA BB AA.
        doc.Changer(Enumerable.Range(0, (int)longueur).Select(i => (debut + i, motif[i % motif.Length])));
        vue.Redessiner();
        MettreAJourBoutons();
    }

    // --- aller à / rechercher ------------------------------------------------
    private void SelectionnerSecteur()
    {
        if (doc == null) return;
        // Integer division rounds the cursor down to the start of its sector; cursor 1300 with
        // 512-byte sectors gives 1024. The end is capped at the last byte of the document.
        long debut = vue.Curseur / doc.TailleSecteur * doc.TailleSecteur;
        vue.Selectionner(debut, Math.Min(doc.Longueur, debut + doc.TailleSecteur) - 1);
    }

    private async void AllerA()
    {
        if (doc == null) return;
        // The dialog returns an offset, or null if cancelled; the found offset is shown at the top
        // of the view.
        long? p = await Fenetres.AllerA(this, doc, vue.Curseur);
        if (p != null) vue.Aller(p.Value, false, enHaut: true);
        vue.Focus();
    }

    private void Secteur(int sens)
    {
        if (doc == null) return;
        // Current sector plus or minus one, clamped to 0..Secteurs − 1; at sector 0, going back
        // stays at 0.
        long s = vue.Curseur / doc.TailleSecteur + sens;
        s = Math.Clamp(s, 0, doc.Secteurs - 1);
        vue.Aller(s * doc.TailleSecteur, false, enHaut: true);
    }

    private async void Rechercher()
    {
        if (doc == null) return;
        // The dialog is pre-filled with the previous request, and a new search goes forward from
        // the cursor.
        var d = await Fenetres.Rechercher(this, derniereRecherche);
        if (d == null) return;
        derniereRecherche = d;
        await Chercher(false, vue.Curseur);
    }

    private async void Suivant(bool arriere)
    {
        if (doc == null) return;
        // With no previous search, F3 opens the search dialog instead.
        if (derniereRecherche == null) { Rechercher(); return; }
        // A forward search starts one byte after the cursor, a backward search at the start of the
        // selection.
        long depart = arriere ? vue.SelDebut : vue.Curseur + 1;
        await Chercher(arriere, depart);
    }

    private async Task Chercher(bool arriere, long depart)
    {
        var d = derniereRecherche!;
        long trouve = -1;
        // The search runs through Tache, and the lambda stores its result in `trouve`. A busy,
        // cancelled or failed job returns false, and nothing more happens here.
        bool ok = await Tache("Recherche", (p, t) => trouve = Recherche.Chercher(doc!, d.Motif, d.IgnorerCasse, depart, arriere, p, t));
        if (!ok) return;
        if (trouve < 0)
        {
            // The Ctrl+Home tip is added only to the forward message, because + binds before ?:,
            // and only when the search did not start at 0.
            await Fenetres.Info(this, arriere ? "Rien trouvé avant le curseur." : "Rien trouvé après le curseur."
                + (depart > 0 ? "\n\nAstuce : Ctrl+Début pour revenir au début, puis F3." : ""));
            return;
        }
        // The match is selected over the length of the searched pattern.
        vue.Selectionner(trouve, trouve + d.Motif.Length - 1);
        vue.Focus();
    }

    // --- tâches de longue durée (barre de progression + Arrêter) -------------
    private async Task<bool> Tache(string nom, Action<IProgress<double>, CancellationToken> travail)
    {
        // Only one job runs at a time; while another is busy, this returns false without running
        // the work.
        if (tache != null) return false;
        tache = new CancellationTokenSource();
        var jeton = tache.Token;
        progres.Value = 0;
        progres.IsVisible = btnStop.IsVisible = true;
        ToolTip.SetTip(progres, nom);
        // Progress<double> is created on the UI thread, so its reports update the bar there;
        // values run from 0 to 1, matching Maximum.
        var rapport = new Progress<double>(v => progres.Value = v);
        try
        {
            // The token passed to Task.Run only stops the work from starting; once started, the
            // work must watch `jeton` to stop. Cancellation returns false, and other errors are
            // shown and also return false.
            await Task.Run(() => travail(rapport, jeton), jeton);
            return true;
        }
        catch (OperationCanceledException) { return false; }
        catch (Exception ex) { await Fenetres.Info(this, nom + " : erreur\n" + ex.Message); return false; }
        finally
        {
            // Always runs, so the busy flag is cleared and the next job can start even after an
            // error.
            tache.Dispose();
            tache = null;
            progres.IsVisible = btnStop.IsVisible = false;
        }
    }

    // --- aide -----------------------------------------------------------------
    private async void Aide()
    {
        await Fenetres.Info(this,
            "• À gauche, la position (en hexadécimal) ; au milieu, les octets ; à droite, les mêmes octets en texte.\n"
            + "• Cliquez sur un octet et tapez des chiffres hexadécimaux (0-9, A-F) pour le changer. Tab passe à la colonne texte pour taper des lettres.\n"
            + "• Les octets changés sont en orange. Rien n'est écrit avant « Enregistrer » ; Ctrl+Z annule.\n"
            + "• Un disque s'ouvre en lecture seule. Le bouton du cadenas permet la modification ; l'écriture se fait par secteurs entiers.\n"
            + "• Une ligne fine sépare chaque secteur. Ctrl+Page précédente / suivante passe d'un secteur à l'autre ; Ctrl+L sélectionne le secteur.\n"
            + "• La colonne de droite montre la valeur des octets sous le curseur (entiers, décimaux, dates, GUID) et, pour un disque, ses partitions : cliquez pour y aller.\n"
            + "• Fichier → Enregistrer une copie fait l'image complète d'un disque ; les secteurs illisibles sont remplacés par des zéros.");
    }

    // --- état ------------------------------------------------------------------
    private void MettreAJourBoutons()
    {
        bool ouvert = doc != null;
        // Save, undo and redo follow the document's state; the navigation buttons need only an
        // open document.
        btnEnregistrer.IsEnabled = ouvert && doc!.Modifie;
        btnAnnuler.IsEnabled = ouvert && doc!.PeutAnnuler;
        btnRetablir.IsEnabled = ouvert && doc!.PeutRetablir;
        btnAller.IsEnabled = btnChercher.IsEnabled = btnSecteurAvant.IsEnabled = btnSecteurApres.IsEnabled = ouvert;
        // The read-only/write toggle exists only for disks.
        btnEcriture.IsVisible = ouvert && doc!.Source.EstDisque;
        if (ouvert && doc!.Source.EstDisque)
        {
            btnEcriture.Content = vue.LectureSeule ? "Lecture seule (protégé)" : "Modification permise";
            // A dark red background warns that writing is allowed; null puts back the theme's
            // default colours in read-only mode.
            btnEcriture.Background = vue.LectureSeule ? null : new SolidColorBrush(Color.Parse("#8A2A1B"));
            btnEcriture.Foreground = vue.LectureSeule ? null : Brushes.White;
            ToolTip.SetTip(btnEcriture,
                vue.LectureSeule ? "Le disque est protégé. Cliquez pour permettre la modification."
                                 : "Cliquez pour remettre le disque en lecture seule.");
        }
        // A trailing " •" in the title marks unsaved changes.
        Title = ouvert ? "Hexa Facile — " + doc!.Source.Nom + (doc.Modifie ? " •" : "") : "Hexa Facile";
        // Also refreshes the status bar and inspector, so callers do not need to do it themselves.
        MettreAJourEtat();
    }

    private void MettreAJourEtat()
    {
        // With no document, every label and inspector cell is cleared.
        if (doc == null)
        {
            lblPosition.Text = "Aucun fichier ouvert";
            lblSecteur.Text = lblSelection.Text = lblTaille.Text = lblMode.Text = "";
            foreach (var v in valeurs) v.Text = "";
            return;
        }
        long p = vue.Curseur;
        int ts = doc.TailleSecteur;
        lblPosition.Text = "Position : " + p.ToString("X") + " h (" + Format.Nombre(p) + ")";
        // The sector is the position divided by the sector size, followed by the offset inside it;
        // for example, position 1300 with 512-byte sectors shows sector 2, +276. The total shown
        // is the index of the last sector.
        lblSecteur.Text = "Secteur : " + Format.Nombre(p / ts) + " / " + Format.Nombre(doc.Secteurs - 1) + "  (+" + (p % ts) + ")";
        lblSelection.Text = vue.ASelection
            ? "Sélection : " + Format.Nombre(vue.SelLongueur) + " octets (" + vue.SelDebut.ToString("X") + "–" + vue.SelFin.ToString("X") + ")"
            : "";
        // The exact byte count is added only for sizes of 1024 bytes and up.
        lblTaille.Text = "Taille : " + Format.Taille(doc.Longueur) + (doc.Longueur >= 1024 ? " (" + Format.Nombre(doc.Longueur) + " octets)" : "");
        // The number of changed bytes takes priority over the read-only notice.
        lblMode.Text = doc.Modifie ? Format.Nombre(doc.Modifs.Count) + " octet(s) changé(s)" : (vue.LectureSeule ? "Lecture seule" : "");
        MettreAJourInspecteur();
    }

    private void MettreAJourInspecteur()
    {
        if (doc == null) return;
        var o = new byte[16];
        int n = 0;
        // Reads up to 16 bytes from the cursor. Octet gives a negative value past the end, which
        // stops the loop, so `n` is the number of valid bytes; with 3 bytes left, n is 3.
        for (; n < 16; n++)
        {
            int b = doc.Octet(vue.Curseur + n);
            if (b < 0) break;
            o[n] = (byte)b;
        }
        var v = Inspecteur.Valeurs(o, n, chkGrand.IsChecked == true);
        for (int i = 0; i < v.Length; i++) valeurs[i].Text = v[i];
    }

    internal VueHexa Vue => vue;

    internal Document? Doc => doc;

    internal Task EssaiOuvrir(string chemin) => OuvrirChemin(chemin);

    /// <summary>
    /// Lets other code mark the close as accepted, so the Closing handler neither saves the size
    /// nor asks about changes.
    /// </summary>
    internal void FermerSansQuestion() => fermetureAcceptee = true;
}
