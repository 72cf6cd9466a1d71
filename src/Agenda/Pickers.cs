/*
 * Two WinForms pickers: one picks a calendar from a list, the other finds where a case's files
 * live. CalendarPicker fills a list box in the same order as the input list, so the selected row
 * indexes straight back into it. FolderPicker finds the base practices folder in three steps, in
 * this order: the saved setting, then a JSON profile under Documents, then a folder browser, and
 * it saves whatever it finds. ChooseClientFolder always runs that base step first. It returns the
 * folder already mapped to the case key unless told not to; otherwise it ranks subfolders with
 * PartyMatcher, lets the user choose through Sfoglia, and writes the choice back through
 * JsonStorage.
 */
using System.Text.Json;
using App.Resources;
using PttStile;

namespace Agenda;

/// <summary>Sceglie un calendario dalla lista e lo restituisce (<c>null</c> se si annulla o è vuota).</summary>
public static class CalendarPicker
{
    public static string? PickCalendar(IWin32Window proprietario, List<(string Nome, bool Sistema)> calendari, string? attuale)
    {
        // An empty list shows a message and returns before any form is built, which also keeps the
        // calendari lookup after the dialog in range.
        if (calendari.Count == 0)
        {
            MessageBox.Show(proprietario, Resources2.Texts.DN(), Resources2.Texts.Dn());
            return null;
        }

        using Form finestra = new() { Text = Resources2.Texts.DO(), Size = new Size(620, 420), StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false, Padding = new Padding(10) };
        Theme.ApplyFormStyle(finestra);
        finestra.Controls.Add(new Label { Dock = DockStyle.Top, AutoSize = true, MaximumSize = new Size(580, 0), Padding = new Padding(2, 0, 2, 8), Text = Resources2.Texts.Do() });
        var lista = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, Font = Theme.CreateFont(10.5f), BorderStyle = BorderStyle.FixedSingle };
        foreach ((string Nome, bool Sistema) c in calendari)
        {
            // Rows are added in calendari order, so SelectedIndex maps directly to calendari;
            // system entries only get a display suffix.
            lista.Items.Add(c.Sistema ? c.Nome + Resources2.Texts.DP() : c.Nome);
        }

        // A blank current value preselects the first system calendar; otherwise the trimmed name
        // is matched exactly and case-sensitively. FindIndex gives -1 when nothing matches, and
        // Math.Max turns that into row 0, e.g. an unknown name selects the first row.
        int iniziale = string.IsNullOrWhiteSpace(attuale)
            ? calendari.FindIndex(c => c.Sistema)
            : calendari.FindIndex(c => c.Nome == attuale.Trim());
        lista.SelectedIndex = Math.Max(0, iniziale);

        var pulsanti = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
        var no = new GlyphButton(Resources2.Texts.aa(), Glifo.Nessuno) { DialogResult = DialogResult.Cancel };
        var si = new GlyphButton(Resources2.Texts.Dp(), Glifo.Calendario) { DialogResult = DialogResult.OK, Outlined = true };
        // With right-to-left flow the first button added ends up rightmost.
        pulsanti.Controls.AddRange([no, si]);

        // Doppio clic su una riga = conferma.
        lista.DoubleClick += (_, _) =>
        {
            if (lista.SelectedIndex >= 0)
            {
                finestra.DialogResult = DialogResult.OK;
                finestra.Close();
            }
        };

        // The Fill-docked list is added before the bottom panel and then brought to the front, so
        // it is laid out last and only takes the space the label and buttons leave.
        finestra.Controls.Add(lista);
        finestra.Controls.Add(pulsanti);
        lista.BringToFront();
        finestra.AcceptButton = si;
        finestra.CancelButton = no;
        // Cancel, closing the window, or no selection all give null.
        if (finestra.ShowDialog(proprietario) != DialogResult.OK || lista.SelectedIndex < 0)
        {
            return null;
        }

        var scelto = calendari[lista.SelectedIndex];
        // A system calendar returns a resource text instead of its displayed name.
        return scelto.Sistema ? Resources2.Texts.E() : scelto.Nome;
    }
}

/// <summary>Gestione della cartella pratiche e della cartella della singola pratica.</summary>
public static class FolderPicker
{
    /// <summary>Restituisce la cartella pratiche: quella salvata, oppure quella registrata in un file di configurazione nei Documenti, altrimenti chiede.</summary>
    public static string? ChoosePracticesFolder(IWin32Window proprietario, AgendaSettings impostazioni)
    {
        // The saved setting is used only while that directory still exists; otherwise the lookup
        // goes on to the profile file.
        if (!string.IsNullOrWhiteSpace(impostazioni.CartellaPratiche) && Directory.Exists(impostazioni.CartellaPratiche))
        {
            return impostazioni.CartellaPratiche;
        }

        try
        {
            string profilo = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), Resources2.Texts.DQ(), Resources2.Texts.Dq(), Resources2.Texts.DR());
            if (File.Exists(profilo))
            {
                using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(profilo));
                // Any read or parse error, or a value that is not a string, lands in the catch and
                // falls back to asking. A property naming a missing folder also falls through.
                if (doc.RootElement.TryGetProperty(Resources2.Texts.Dr(), out JsonElement cartella))
                {
                    string? percorso = cartella.GetString();
                    if (percorso != null && Directory.Exists(percorso))
                    {
                        // Saving the found path lets the next call return at the first check.
                        impostazioni.CartellaPratiche = percorso;
                        impostazioni.Save();
                        return percorso;
                    }
                }
            }
        }
        catch (Exception)
        {
            // profilo non leggibile: si chiede all'utente
        }

        using var sfoglia = new FolderBrowserDialog { Description = Resources2.Texts.DS(), UseDescriptionForTitle = true };
        // Cancelling returns null and leaves the setting unchanged.
        if (sfoglia.ShowDialog(proprietario) != DialogResult.OK)
        {
            return null; // senza cartella non si procede
        }

        impostazioni.CartellaPratiche = sfoglia.SelectedPath;
        impostazioni.Save();
        return impostazioni.CartellaPratiche;
    }

    /// <summary>Cartella salvata per questa pratica, se esiste ancora.</summary>
    public static string? FindSavedFolder(CaseFile pratica)
    {
        // Returns null when the case key has no entry or its folder has since been deleted.
        return JsonStorage.LoadCaseFolders().TryGetValue(pratica.Chiave, out string? cartella) && Directory.Exists(cartella) ? cartella : null;
    }

    /// <summary>Sottocartella delle pratiche sotto <paramref name="cartellaBase"/>.</summary>
    public static string CombineSubfolder(string cartellaBase, AgendaSettings impostazioni)
    {
        // A blank subfolder setting returns the base unchanged; otherwise the trimmed name is
        // appended.
        return string.IsNullOrWhiteSpace(impostazioni.Sottocartella)
            ? cartellaBase
            : Path.Combine(cartellaBase, impostazioni.Sottocartella.Trim());
    }

    /// <summary>
    /// La cartella della pratica sotto la cartella pratiche: quella già salvata, se esiste ancora e la scelta
    /// non è forzata; altrimenti si propongono le sottocartelle che corrispondono alle parti, e la scelta viene salvata.
    /// </summary>
    public static string? ChooseClientFolder(IWin32Window proprietario, CaseFile pratica, AgendaSettings impostazioni, bool cambiaCartella, bool forzaSceltaManuale = false)
    {
        // A null here means the user gave no base folder, so the whole choice is abandoned.
        string? base_ = ChoosePracticesFolder(proprietario, impostazioni);
        if (base_ == null)
        {
            return null;
        }

        Dictionary<string, string> salvate = JsonStorage.LoadCaseFolders();
        string filtro = Resources2.Texts.E();
        // Only direct subfolders are offered, reduced to their names; OfType drops any null names.
        var cartelleEsistenti = Directory.GetDirectories(base_).Select(Path.GetFileName).OfType<string>().ToList();
        SearchCriteria piano = PartyMatcher.FindBestMatch(pratica, cartelleEsistenti, filtro, false);
        // Forcing manual choice skips the saved mapping even when its folder still exists.
        if (!forzaSceltaManuale && salvate.TryGetValue(pratica.Chiave, out string? gia) && Directory.Exists(gia))
        {
            return gia;
        }

        // Falls back to the raw parties text when no first party name is found.
        string parti = PartyMatcher.FirstPartyName(pratica) ?? pratica.Parti;
        string titolo = $"{Resources2.Texts.Ds()}{pratica.Rg}{Resources2.Texts.BT()}{parti}{Resources2.Texts.DT()}";
        List<string> candidate = piano.Candidate.ToList();
        // The unique match is moved to the top (removed first, so it is not listed twice), which
        // makes it the preselected row; e.g. [A, B, C] with Unica B becomes [B, A, C].
        if (piano.Unica != null)
        {
            candidate.Remove(piano.Unica);
            candidate.Insert(0, piano.Unica);
        }

        // Candidates are passed as full paths under the base; the flag changes the label wording
        // when a unique match exists.
        string? cartella = Sfoglia(proprietario, titolo, candidate.Select(n => Path.Combine(base_, n)).ToList(), base_, cambiaCartella ? Resources2.Texts.DU() : Resources2.Texts.Dt(), piano.Unica != null);
        if (cartella == null)
        {
            return null; // senza questa cartella non si sa dove scrivere: operazione annullata
        }

        // The chosen folder replaces any earlier entry for this case key, and the whole map is
        // saved again.
        salvate[pratica.Chiave] = cartella;
        JsonStorage.SaveCaseFolders(salvate);
        return cartella;
    }

    /// <summary>
    /// With candidates it shows a list first: OK returns the selected path, the browse button
    /// (Retry) falls through to the folder browser, and anything else returns null. With no
    /// candidates it goes straight to the browser.
    /// </summary>
    private static string? Sfoglia(IWin32Window proprietario, string testo, List<string> candidate, string basePratiche, string descrizioneNuova, bool preferita)
    {
        if (candidate.Count > 0)
        {
            using Form finestra = new() { Text = testo, Size = new Size(760, 440), StartPosition = FormStartPosition.CenterParent, TopMost = true, Padding = new Padding(10) };
            Theme.ApplyFormStyle(finestra);
            finestra.Controls.Add(new Label { Dock = DockStyle.Top, AutoSize = true, MaximumSize = new Size(720, 0), Padding = new Padding(2, 0, 2, 8), Text = Resources2.Texts.Du() + (preferita ? Resources2.Texts.Dv() : Resources2.Texts.DV()) + Resources2.Texts.DW() });
            var lista = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, Font = Theme.CreateFont(10.0f), BorderStyle = BorderStyle.FixedSingle };
            lista.Items.AddRange(candidate.Select(Path.GetFileName).Cast<object>().ToArray());
            // Index 0 is valid because this block runs only with at least one candidate.
            lista.SelectedIndex = 0;

            var pulsanti = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
            var no = new GlyphButton(Resources2.Texts.aa(), Glifo.Nessuno) { DialogResult = DialogResult.Cancel };
            var si = new GlyphButton(descrizioneNuova, Glifo.Cartella) { DialogResult = DialogResult.OK, Outlined = true };
            var sfoglia = new GlyphButton(Resources2.Texts.Dw(), Glifo.Cerca) { DialogResult = DialogResult.Retry };
            pulsanti.Controls.AddRange([no, si, sfoglia]);

            // Doppio clic sulla riga scelta = "Sì" (la normale conferma su elenco).
            lista.DoubleClick += (_, _) =>
            {
                finestra.DialogResult = DialogResult.OK;
                finestra.Close();
            };

            finestra.Controls.Add(lista);
            finestra.Controls.Add(pulsanti);
            lista.BringToFront();
            finestra.AcceptButton = si;
            finestra.CancelButton = no;
            DialogResult risposta = finestra.ShowDialog(proprietario);
            if (risposta == DialogResult.OK && lista.SelectedIndex >= 0)
            {
                // The list shows folder names only, but rows follow candidate order, so the full
                // path is returned.
                return candidate[lista.SelectedIndex];
            }

            if (risposta != DialogResult.Retry)
            {
                return null;
            }
        }

        // Without candidates the description also names the base folder, since no list has shown
        // it.
        using var sfogliaCartella = new FolderBrowserDialog
        {
            Description = (candidate.Count > 0 ? testo : Resources2.Texts.DX() + basePratiche + Resources2.Texts.Dx() + testo) + Resources2.Texts.DY(),
            UseDescriptionForTitle = true,
            InitialDirectory = basePratiche,
            ShowNewFolderButton = true
        };
        // The dialog reopens until the user picks a folder other than the base itself or cancels.
        while (true)
        {
            if (sfogliaCartella.ShowDialog(proprietario) != DialogResult.OK)
            {
                return null;
            }

            // Paths are compared fully resolved, without trailing backslashes and ignoring case,
            // so "C:\Pratiche\" and "c:\pratiche" count as the base.
            if (!string.Equals(Path.GetFullPath(sfogliaCartella.SelectedPath).TrimEnd('\\'), Path.GetFullPath(basePratiche).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            {
                return sfogliaCartella.SelectedPath;
            }

            MessageBox.Show(proprietario, Resources2.Texts.Co() + Path.GetFileName(basePratiche) + Resources2.Texts.Dy(), testo);
            // The selection is reset before the browser is shown again.
            sfogliaCartella.SelectedPath = Resources2.Texts.E();
        }
    }
}
