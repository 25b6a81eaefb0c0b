/*
 * Builds the program's small modal dialogs in code and returns what the user chose, or null or
 * false when nothing was confirmed. Each public method makes a window with Fenetre and buttons
 * with Bouton and Boutons. It keeps the answer in a local variable that only the confirming action
 * sets, then awaits Montrer, which adds Esc-to-close, runs the Ouverte hook on opening and waits
 * for ShowDialog to finish. Closing with Esc, Annuler or the window frame leaves that local
 * untouched, so the caller gets its default. In the dialogs that check input, a bad entry shows a
 * red message and keeps the window open.
 */
namespace HexaFacile;

using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

/// <summary>
/// Les petites fenêtres de dialogue. Elles sont créées en code : simples, sans fichier de plus.
/// Un Esc (ou Annuler) ferme ; Entrée valide.
/// </summary>
public static class Fenetres
{
    /// <summary>Appelé dès qu'une fenêtre est ouverte, pour lui appliquer le thème.</summary>
    public static Func<Window, Task>? Ouverte;

    /// <summary>
    /// Shared dialog shell: fixed width, height fitted to content, no resizing, centred on the
    /// parent, no taskbar entry, and the parent's icon. The background goes through Themes.Lier
    /// with the key "hx.Fond", and that call's result is what is returned.
    /// </summary>
    static Window Fenetre(Window parent, string titre, double largeur)
    {
        var f = new Window
        {
            Title = titre,
            Width = largeur,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Icon = parent.Icon,
        };
        return Themes.Lier(f, Window.BackgroundProperty, "hx.Fond");
    }

    /// <summary>
    /// Dialog button at least 100 wide; principal sets IsDefault so Enter clicks it, and gives it
    /// the accent background with white text.
    /// </summary>
    static Button Bouton(string texte, bool principal = false)
    {
        var b = new Button
        {
            Content = texte,
            MinWidth = 100,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            IsDefault = principal,
        };
        if (principal)
        {
            b.Background = Themes.Accent;
            b.Foreground = Brushes.White;
        }
        return b;
    }

    /// <summary>
    /// Wrapping text block whose foreground goes through Themes.Lier with "hx.Encre"; the size
    /// defaults to 14.
    /// </summary>
    static TextBlock Texte(string t, double taille = 14) =>
        Themes.Lier(new TextBlock { Text = t, TextWrapping = TextWrapping.Wrap, FontSize = taille }, TextBlock.ForegroundProperty, "hx.Encre");

    /// <summary>Ferme avec Esc, affiche, et rend la main quand c'est fermé.</summary>
    static async Task Montrer(Window f, Window parent)
    {
        // Esc closes without setting any result, so callers receive their default value.
        f.KeyDown += (_, e) => { if (e.Key == Key.Escape) f.Close(); };
        // The hook is attached before showing so it runs once the window opens; it is awaited
        // inside the event handler, so ShowDialog does not wait for it.
        if (Ouverte is not null) f.Opened += async (_, _) => await Ouverte(f);
        // The caller stays suspended until the dialog closes, and only then reads its result
        // variable.
        await f.ShowDialog(parent);
    }

    /// <summary>
    /// Right-aligned row with 8 spacing and a 16 top margin; buttons keep the order given, so
    /// callers pass the cancel button first and the confirm button last.
    /// </summary>
    static StackPanel Boutons(params Button[] b)
    {
        var ligne = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Margin = new(0, 16, 0, 0),
        };
        foreach (var x in b) ligne.Children.Add(x);
        return ligne;
    }

    /// <summary>Oui / Non (Non omis pour un simple bouton OK).</summary>
    public static Task Info(Window parent, string texte) => Question(parent, texte, "OK", null);

    /// <summary>
    /// Returns true only when the confirm button was clicked. With non set to null only one button
    /// appears, which is how Info gets a lone OK. risque swaps the accent for a red background, but
    /// the button stays the default, so Enter still confirms.
    /// </summary>
    public static async Task<bool> Question(Window parent, string texte, string oui = "Oui",
        string? non = "Non", bool risque = false)
    {
        var f = Fenetre(parent, "Hexa Facile", 500);
        // Stays false on Esc, on the cancel button, or when the window is closed from its frame.
        bool r = false;
        var yes = Bouton(oui, true);
        if (risque) yes.Background = new SolidColorBrush(Color.Parse("#B3261E"));
        yes.Click += (_, _) => { r = true; f.Close(); };

        var boutons = new List<Button>();
        if (non is not null)
        {
            var no = Bouton(non);
            no.Click += (_, _) => f.Close();
            boutons.Add(no);
        }
        // Added after the cancel button so the confirm button sits rightmost.
        boutons.Add(yes);

        // The message is selectable so the user can copy it.
        f.Content = new StackPanel
        {
            Margin = new(24, 20),
            Children =
            {
                Themes.Lier(new SelectableTextBlock
                {
                    Text = texte, TextWrapping = TextWrapping.Wrap, FontSize = 14,
                }, TextBlock.ForegroundProperty, "hx.Encre"),
                Boutons(boutons.ToArray()),
            },
        };
        await Montrer(f, parent);
        return r;
    }

    /// <summary>
    /// Returns a target byte offset, or null on cancel. A leading + or - makes the entry relative
    /// to actuelle, and the radio buttons choose bytes or sectors; sector mode is preselected when
    /// the source is a disk.
    /// </summary>
    public static async Task<long?> AllerA(Window parent, Document doc, long actuelle)
    {
        var f = Fenetre(parent, "Aller à", 440);
        long? r = null;
        var boite = new TextBox { Watermark = "ex. 1BE, 0x7E00, 446, +512" };
        var position = new RadioButton { Content = "Position (octet)", GroupName = "aller", IsChecked = !doc.Source.EstDisque };
        var secteur = new RadioButton { Content = $"Secteur ({doc.TailleSecteur} octets)", GroupName = "aller",
            IsChecked = doc.Source.EstDisque };
        var erreur = new TextBlock { Foreground = new SolidColorBrush(Color.Parse("#FF8A80")), IsVisible = false, TextWrapping = TextWrapping.Wrap };

        var ok = Bouton("Aller", true);
        var non = Bouton("Annuler");
        non.Click += (_, _) => f.Close();
        ok.Click += (_, _) =>
        {
            string t = (boite.Text ?? "").Trim();
            // The sign is removed before parsing, so "+512" parses as 512 with signe 1.
            int signe = t.StartsWith('+') ? 1 : t.StartsWith('-') ? -1 : 0;
            if (signe != 0) t = t[1..];
            if (!Format.LireNombre(t, out long n))
            {
                erreur.Text = "Écrivez un nombre : 1234 (décimal) ou 0x4D2 / 4D2h (hexadécimal).";
                erreur.IsVisible = true; return;
            }
            // Sector mode scales before the relative step, so "+1" with 512-byte sectors moves 512
            // bytes.
            if (secteur.IsChecked == true) n *= doc.TailleSecteur;
            // Example: actuelle 1000 and "-0x10" in byte mode give n 16 and v 984; without a sign
            // v is n itself.
            long v = signe == 0 ? n : actuelle + signe * n;
            // The valid range is 0 to Longueur - 1, and the message gives both the last byte and
            // the last sector.
            if (v < 0 || v >= doc.Longueur)
            {
                erreur.Text = $"Hors limites : la fin est à {Format.Nombre(doc.Longueur - 1)} (secteur {Format.Nombre(doc.Secteurs - 1)}).";
                erreur.IsVisible = true; return;
            }
            r = v;
            f.Close();
        };

        f.Content = new StackPanel
        {
            Margin = new(22, 18), Spacing = 10,
            Children =
            {
                Texte("Écrivez un nombre décimal, ou hexadécimal avec 0x devant ou h derrière. Un + ou un − devant avance ou recule depuis le curseur.", 13),
                boite,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16, Children = { position, secteur } },
                erreur,
                Boutons(non, ok),
            },
        };
        // Focuses the box so typing can start at once.
        f.Opened += (_, _) => { boite.Focus(); };
        await Montrer(f, parent);
        return r;
    }

    /// <summary>Ce qu'il faut pour lancer une recherche.</summary>
    public sealed record Demande(byte[] Motif, bool IgnorerCasse, string Description);

    /// <summary>
    /// Builds a search request from text or hex input. Description stores a "hexa:" or "texte:"
    /// prefix plus the raw input, and the next call uses it to refill the box.
    /// </summary>
    public static async Task<Demande?> Rechercher(Window parent, Demande? precedente)
    {
        var f = Fenetre(parent, "Rechercher", 480);
        Demande? r = null;

        var boite = new TextBox { Watermark = "texte, ou octets comme 55 AA" };
        var texte = new RadioButton { Content = "Texte", GroupName = "type", IsChecked = true };
        var hexa = new RadioButton { Content = "Hexadécimal", GroupName = "type" };
        var casse = new CheckBox { Content = "Majuscules = minuscules", IsChecked = true };
        var utf16 = new CheckBox { Content = "Texte en UTF-16 (Windows)" };
        var erreur = new TextBlock { Foreground = new SolidColorBrush(Color.Parse("#FF8A80")), IsVisible = false };

        // Rappeler ce qui a été tapé la dernière fois.
        if (precedente is not null)
        {
            // Strips the prefix: 5 characters for "hexa:", 6 for "texte:". In the text case the
            // Texte radio button simply stays checked.
            boite.Text = precedente.Description.StartsWith("hexa:") ? precedente.Description[5..] : precedente.Description[6..];
            if (precedente.Description.StartsWith("hexa:")) hexa.IsChecked = true;
        }

        // The case and UTF-16 options only apply to text, so they are disabled while hex is
        // chosen.
        void MajOptions()
        {
            casse.IsEnabled = utf16.IsEnabled = texte.IsChecked == true;
        }
        texte.IsCheckedChanged += (_, _) => MajOptions();
        // Called once so the initial state matches when hex was restored.
        MajOptions();

        var ok = Bouton("Chercher", true);
        var non = Bouton("Annuler");
        non.Click += (_, _) => f.Close();
        ok.Click += (_, _) =>
        {
            string t = boite.Text ?? "";
            // Empty input does nothing and shows no error; the dialog stays open.
            if (t.Length == 0) return;
            if (hexa.IsChecked == true)
            {
                var motif = Format.LireHexa(t);
                if (motif is null)
                {
                    erreur.Text = "Ce n'est pas de l'hexadécimal (ex. 4D 5A 90 00).";
                    erreur.IsVisible = true;
                    return;
                }
                // Hex patterns are matched exactly, so IgnorerCasse is false.
                r = new(motif, false, "hexa:" + t);
            }
            else
            {
                // Encoding.Unicode is little-endian UTF-16, so "AB" becomes 41 00 42 00; UTF-8
                // gives 41 42.
                byte[] motif = utf16.IsChecked == true ? Encoding.Unicode.GetBytes(t) : Encoding.UTF8.GetBytes(t);
                r = new(motif, casse.IsChecked == true, "texte:" + t);
            }
            f.Close();
        };

        f.Content = new StackPanel
        {
            Margin = new(22, 18), Spacing = 10,
            Children =
            {
                boite,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16, Children = { texte, hexa } },
                casse, utf16,
                erreur,
                Themes.Lier(Texte("F3 : suivant · Maj+F3 : précédent", 12), TextBlock.ForegroundProperty, "hx.Doux"),
                Boutons(non, ok),
            },
        };
        // Selecting everything lets new typing replace the remembered search.
        f.Opened += (_, _) => { boite.Focus(); boite.SelectAll(); };
        await Montrer(f, parent);
        return r;
    }

    /// <summary>
    /// Asks for the byte pattern used to fill the selection and returns it, or null on cancel;
    /// longueur is only shown in the message.
    /// </summary>
    public static async Task<byte[]?> Remplir(Window parent, long longueur)
    {
        var f = Fenetre(parent, "Remplir la sélection", 440);
        byte[]? r = null;

        // Prefilled with 00 and selected on open, so typing replaces it.
        var boite = new TextBox { Text = "00", Watermark = "ex. 00, FF, DE AD BE EF" };
        var erreur = new TextBlock { Foreground = new SolidColorBrush(Color.Parse("#FF8A80")), IsVisible = false };

        var ok = Bouton("Remplir", true);
        var non = Bouton("Annuler");
        non.Click += (_, _) => f.Close();
        ok.Click += (_, _) =>
        {
            // When LireHexa returns null, the error shows and the dialog stays open.
            var motif = Format.LireHexa(boite.Text);
            if (motif is null)
            {
                erreur.Text = "Écrivez un ou plusieurs octets en hexadécimal.";
                erreur.IsVisible = true;
                return;
            }
            r = motif;
            f.Close();
        };

        f.Content = new StackPanel
        {
            Margin = new(22, 18), Spacing = 10,
            Children =
            {
                Texte("Les " + Format.Nombre(longueur) + " octets choisis seront remplacés par ce motif, répété :", 13),
                boite, erreur,
                Boutons(non, ok),
            },
        };
        f.Opened += (_, _) => { boite.Focus(); boite.SelectAll(); };
        await Montrer(f, parent);
        return r;
    }

    /// <summary>
    /// Lists disks and volumes and returns the chosen InfoDisque, or null if the dialog is closed
    /// without a choice.
    /// </summary>
    public static async Task<InfoDisque?> ChoisirDisque(Window parent)
    {
        var f = Fenetre(parent, "Ouvrir un disque", 620);
        InfoDisque? r = null;

        // The listing runs on the thread pool so the UI thread is not blocked; the window is shown
        // only after it completes.
        var disques = await Task.Run(Disques.Lister);
        var liste = Themes.Lier(new ListBox { Height = 360, SelectionMode = SelectionMode.Single }, ListBox.BackgroundProperty, "hx.Vue");
        foreach (var d in disques)
        {
            // Each row keeps its InfoDisque in Tag, which Choisir casts back.
            var rang = new ListBoxItem { Tag = d, Padding = new(10, 7) };
            rang.Content = new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = (d.EstVolume ? "▭  " : "◼  ") + d.Nom, FontWeight = FontWeight.SemiBold, FontSize = 14 },
                    Themes.Lier(new TextBlock { Text = d.Detail, FontSize = 12, Margin = new(22, 2, 0, 0) }, TextBlock.ForegroundProperty, "hx.Doux"),
                },
            };
            liste.Items.Add(rang);
        }

        var ok = Bouton("Ouvrir", true);
        var non = Bouton("Annuler");
        non.Click += (_, _) => f.Close();
        // Shared by the button and by double-tap; it does nothing when no row is selected.
        void Choisir()
        {
            if (liste.SelectedItem is ListBoxItem rang) { r = (InfoDisque)rang.Tag!; f.Close(); }
        }
        ok.Click += (_, _) => Choisir();
        liste.DoubleTapped += (_, _) => Choisir();

        // The hint depends on administrator rights; when the list is empty it is replaced by
        // "Aucun disque trouvé.".
        string note = Disques.EstAdministrateur()
            ? "Le disque s'ouvre en lecture seule. Vous pourrez permettre la modification ensuite."
            : "Pour lire les secteurs, Hexa Facile doit être lancé en administrateur : il vous le proposera à l'ouverture.";
        f.Content = new StackPanel
        {
            Margin = new(20, 16), Spacing = 10,
            Children =
            {
                Texte("Un disque physique montre tout le disque (table des partitions comprise). Un lecteur (C:, D:…) montre une seule partition.", 13),
                liste,
                Themes.Lier(Texte(disques.Count == 0 ? "Aucun disque trouvé." : note, 12), TextBlock.ForegroundProperty, "hx.Doux"),
                Boutons(non, ok),
            },
        };
        // Preselects the first entry so Enter or Ouvrir works immediately.
        if (liste.ItemCount > 0) liste.SelectedIndex = 0;
        await Montrer(f, parent);
        return r;
    }
}
