/*
 * Lets the user set the hearing date, place and lawyer's PEC address for a HearingNotice, then
 * write the summary documents, send the filed appeal by PEC, or pass the appeal and its
 * attachments to a callback supplied by the caller. The three action buttons run through Esegui,
 * which logs and shows any exception and then rebuilds the status text. The appeal is found by
 * scanning the folder for files named after the notice's NomeBase, leaving out the form's own PDF
 * and DOCX. Attachments are files that match a pattern and were written no earlier than one minute
 * before the appeal. SalvaDati copies the edited fields back into the shared notice before
 * documents are created or a PEC is sent.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using App2;
using Labels = Resources.Labels;

namespace App;

/// <summary>Maschera di deposito: lega il ricorso all'udienza e prepara il pacchetto di invio.</summary>
public sealed class HearingDocumentForm : Form
{
    /// <summary>
    /// SalvaDati changes this notice in place, so the caller sees the updated hearing date, place,
    /// PEC address and Data.
    /// </summary>
    private readonly HearingNotice _avviso;
    /// <summary>
    /// The form scans this folder for the appeal and its attachments, and writes the summary PDF
    /// and DOCX here.
    /// </summary>
    private readonly string _cartella;
    private readonly CalendarSettings _impostazioni;
    /// <summary>
    /// Receives the appeal path followed by its attachments. When it is null, the filing button is
    /// disabled and Deposita returns at once.
    /// </summary>
    private readonly Action<IReadOnlyList<string>>? _deposita;
    private readonly DateTimePicker _dataUdienza;
    private readonly Label _giorniUdienza;
    private readonly TextBox _luogo;
    private readonly TextBox _pecAvvocato;
    /// <summary>
    /// Holds PartyItem records. The checked ones supply the PEC recipients and the parties passed
    /// to BuildPecText.
    /// </summary>
    private readonly CheckedListBox _parti;
    /// <summary>
    /// Destinatari splits this free text on commas, semicolons and spaces.
    /// </summary>
    private readonly TextBox _altriDestinatari;
    /// <summary>
    /// AggiornaEsito fills this with one line per check and rebuilds it after every action run
    /// through Esegui.
    /// </summary>
    private readonly Label _esito;

    public HearingDocumentForm(HearingNotice avviso, string cartella, CalendarSettings impostazioni, Action<IReadOnlyList<string>>? deposita)
    {
        _avviso = avviso;
        _cartella = cartella;
        _impostazioni = impostazioni;
        _deposita = deposita;

        Text = Labels.dh() + avviso.Fascicolo.Rg + Labels.Br() + avviso.Fascicolo.CorteBreve;
        Size = new Size(820, 640);
        MinimumSize = new Size(700, 560);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        Padding = new Padding(12);
        Theme.A(this);

        Label percorso = new()
        {
            Text = Labels.dI() + cartella,
            Dock = DockStyle.Top,
            AutoSize = true,
            Padding = new Padding(0, 0, 0, 8),
            MaximumSize = new Size(780, 0)
        };

        // The first column sizes to fit the labels and the second stretches. AggiungiRiga adds
        // each label and then its control, so each pair shares a row.
        TableLayoutPanel riga = new() { Dock = DockStyle.Top, ColumnCount = 2, AutoSize = true, Padding = new Padding(0, 0, 0, 6) };
        riga.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        riga.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

        _dataUdienza = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = Labels.aa(), Width = 130 };
        _giorniUdienza = new Label { AutoSize = true, Padding = new Padding(8, 6, 0, 0) };
        FlowLayoutPanel udi = new() { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        udi.Controls.AddRange(new Control[] { _dataUdienza, _giorniUdienza });

        AggiungiRiga(Labels.di(), udi);

        _luogo = new TextBox { Width = 220 };
        AggiungiRiga(Labels.dJ(), _luogo);

        _pecAvvocato = new TextBox { Width = 320 };
        AggiungiRiga(Labels.dj(), _pecAvvocato);

        // The four rows are the party caption, the party list taking all spare height, the
        // extra-recipient caption, and its text box.
        TableLayoutPanel sotto = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4 };
        sotto.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        sotto.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        sotto.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        sotto.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        sotto.Controls.Add(new Label { Text = Labels.dK(), AutoSize = true, Padding = new Padding(0, 4, 0, 4) });
        _parti = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false, BorderStyle = BorderStyle.FixedSingle };
        sotto.Controls.Add(_parti);
        sotto.Controls.Add(new Label { Text = Labels.dk(), AutoSize = true, Padding = new Padding(0, 6, 0, 2) });
        _altriDestinatari = new TextBox { Dock = DockStyle.Fill };
        sotto.Controls.Add(_altriDestinatari);

        FlowLayoutPanel pulsanti = new() { Dock = DockStyle.Bottom, AutoSize = true, WrapContents = true, Padding = new Padding(0, 8, 0, 0) };
        GlyphButton btCreaInvio = new(Labels.dL(), PttStile.Glifo.Documento)
        {
            IsPrimary = true
        };
        btCreaInvio.Click += OnCreaInvioClick;
        GlyphButton btInviaPec = new(Labels.dl(), PttStile.Glifo.Carta);
        btInviaPec.Click += OnInviaPecClick;
        GlyphButton btRicorsoDepositato = new(Labels.dM(), PttStile.Glifo.Salva)
        {
            Enabled = deposita != null
        };
        btRicorsoDepositato.Click += OnDepositaClick;
        GlyphButton btCartella = new(Labels.DX(), PttStile.Glifo.Cartella);
        btCartella.Click += OnApriCartellaClick;
        GlyphButton btChiudi = new(Labels.i(), PttStile.Glifo.Nessuno)
        {
            DialogResult = DialogResult.Cancel
        };
        pulsanti.Controls.AddRange(new Control[] { btCreaInvio, btInviaPec, btRicorsoDepositato, btCartella, btChiudi });
        // Escape now closes the form the same way the close button does, with DialogResult.Cancel.
        CancelButton = btChiudi;

        Panel esito = new() { Dock = DockStyle.Bottom, Height = 64, Padding = new Padding(0, 6, 0, 0) };
        _esito = new Label { Dock = DockStyle.Fill, AutoSize = false, ForeColor = Theme.aez };
        esito.Controls.Add(_esito);

        Controls.Add(sotto);
        Controls.Add(riga);
        Controls.Add(percorso);
        Controls.Add(esito);
        Controls.Add(pulsanti);
        // Moving the Fill panel to the front of the z-order means it is docked last, so it takes
        // only the space left by the top and bottom strips.
        sotto.BringToFront();

        // With no hearing date on the notice, the picker defaults to 30 days from today. The
        // handler is attached after this assignment, which is why AggiornaGiorniUdienza is called
        // explicitly below.
        _dataUdienza.Value = avviso.Udienza?.Date ?? DateTime.Today.AddDays(30);
        _dataUdienza.ValueChanged += OnDataUdienzaChanged;
        _luogo.Text = impostazioni.LuogoAtti;
        _pecAvvocato.Text = avviso.PecAvvocato;

        // A party is pre-checked only when it is constituted and its PEC differs from Labels.j().
        // If the PEC equals Labels.j(), the text shows Labels.dN() in its place, and Labels.dn()
        // is appended for parties not constituted.
        foreach (PartyInfo parte in avviso.AltreParti)
        {
            string testo = HearingNotice.ToTitleCase(parte.Nome)
                + Labels.dm()
                + (parte.PecNotifica != Labels.j() ? parte.PecNotifica : Labels.dN())
                + (parte.Costituita ? Labels.j() : Labels.dn());
            _parti.Items.Add(new PartyItem(parte, testo), parte.Costituita && parte.PecNotifica != Labels.j());
        }

        AggiornaGiorniUdienza();
        AggiornaEsito();

        // Captures riga and adds the label before the control, so the two fill consecutive cells
        // of the two-column grid.
        void AggiungiRiga(string etichetta, Control controllo)
        {
            riga.Controls.Add(new Label { Text = etichetta, AutoSize = true, Padding = new Padding(0, 6, 8, 0) });
            riga.Controls.Add(controllo);
        }
    }

    /// <summary>
    /// IsRicorso excludes this path and PercorsoDocx, so the form's own output is never taken for
    /// the appeal.
    /// </summary>
    private string PercorsoPdf => Path.Combine(_cartella, _avviso.NomeBase + Labels.cJ());

    private string PercorsoDocx => Path.Combine(_cartella, _avviso.NomeBase + Labels.dO());

    private string? TrovaRicorsoDepositato()
    {
        // Picks the most recently written file whose name starts with NomeBase, ignoring case,
        // other than the summary documents. Returns null when there is none.
        return Directory.EnumerateFiles(_cartella, Labels.@do())
            .Where(IsRicorso)
            .OrderByDescending(File.GetLastWriteTime)
            .FirstOrDefault();
    }

    /// <summary>
    /// Keeps files that match the Labels.dP() search pattern and the Labels.pt() regex, with case
    /// ignored, and that were written at most one minute before the appeal. For example, if the
    /// appeal was written at 10:15:30, a file from 10:14:30 is kept and one from 10:14:00 is not.
    /// The result is sorted by path.
    /// </summary>
    private List<string> TrovaAllegati(string ricorso)
    {
        return Directory.EnumerateFiles(_cartella, Labels.dP())
            .Where(q => Regex.IsMatch(Path.GetFileName(q), Labels.pt(), RegexOptions.IgnoreCase))
            .Where(q => File.GetLastWriteTime(q) >= File.GetLastWriteTime(ricorso).AddMinutes(-1))
            .OrderBy(q => q)
            .ToList();
    }

    /// <summary>
    /// The date shown is the notice date derived from the picked hearing date, counted in days from
    /// today. A negative count, 0 to 3 days, and more than 3 days each get a different colour, so 3
    /// days ahead still counts as urgent but 4 does not.
    /// </summary>
    private void AggiornaGiorniUdienza()
    {
        DateTime dataAvviso = HearingNotice.NoticeDate(_dataUdienza.Value);
        int giorni = (dataAvviso - DateTime.Today).Days;
        _giorniUdienza.Text = giorni switch
        {
            < 0 => Labels.dR() + dataAvviso.ToString(Labels.aa()) + Labels.dr(),
            0 => Labels.dq() + dataAvviso.ToString(Labels.aa()),
            _ => Labels.dp() + dataAvviso.ToString(Labels.aa()) + Labels.p() + giorni + Labels.dQ()
        };
        _giorniUdienza.ForeColor = giorni < 0 ? Theme.K : giorni <= 3 ? Theme.I : Theme.j;
    }

    /// <summary>
    /// Always reports the PDF line and the appeal line. The attachment count is added only when an
    /// appeal was found.
    /// </summary>
    private void AggiornaEsito()
    {
        List<string> righe = new();
        righe.Add(File.Exists(PercorsoPdf)
            ? Labels.ds() + Path.GetFileName(PercorsoPdf) + Labels.dT()
            : Labels.dS());

        string? ricorso = TrovaRicorsoDepositato();
        righe.Add(ricorso != null
            ? Labels.dU() + Path.GetFileName(ricorso)
            : Labels.dt());

        if (ricorso != null)
        {
            List<string> allegati = TrovaAllegati(ricorso);
            righe.Add(allegati.Count > 0 ? Labels.dV() + allegati.Count : Labels.du());
        }

        _esito.Text = string.Join(Labels.ao(), righe);
    }

    /// <summary>
    /// Logs the exception without its own message box and then shows a warning containing
    /// ex.Message. AggiornaEsito runs after success or failure, so the status reflects any files
    /// written before a failure.
    /// </summary>
    private void Esegui(Action azione)
    {
        try
        {
            azione();
        }
        catch (Exception ex)
        {
            ErrorLog.A(Labels.dv(), ex, mostraMessaggio: false);
            MessageBox.Show(this, Labels.dW() + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        AggiornaEsito();
    }

    /// <summary>
    /// Data is set to today on every call. Settings are saved only when the place differs from the
    /// stored one.
    /// </summary>
    private void SalvaDati()
    {
        _avviso.Udienza = _dataUdienza.Value.Date;
        _avviso.Luogo = _luogo.Text.Trim();
        _avviso.PecAvvocato = _pecAvvocato.Text.Trim();
        _avviso.Data = DateTime.Today;
        if (_impostazioni.LuogoAtti != _avviso.Luogo)
        {
            _impostazioni.LuogoAtti = _avviso.Luogo;
            _impostazioni.Save();
        }
    }

    /// <summary>
    /// The order matters. Saving first makes the past-date check use the newly picked date. Then
    /// the user confirms a past notice date, then confirms overwriting when either output exists,
    /// and only then are the DOCX and the PDF written from the same rows and title, and the PDF
    /// opened.
    /// </summary>
    private void CreaCostituzione()
    {
        SalvaDati();
        // SalvaDati has just assigned Udienza, so it has a value here.
        if (HearingNotice.NoticeDate(_avviso.Udienza!.Value) < DateTime.Today
            && MessageBox.Show(this,
                Labels.dw() + HearingNotice.NoticeDate(_avviso.Udienza!.Value).ToString(Labels.aa()) + Labels.dX(),
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            return;
        }

        if (File.Exists(PercorsoPdf) || File.Exists(PercorsoDocx))
        {
            if (MessageBox.Show(this, Labels.dx(),
                    Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }
        }

        List<HearingNotice.TextRow> righe = _avviso.BuildSummaryRows();
        string rg = Labels.dh() + _avviso.Fascicolo.Rg;
        DocumentWriter.WriteZipArchive(PercorsoDocx, righe, rg);
        DocumentWriter.WritePdfDocument(PercorsoPdf, righe, rg);
        // UseShellExecute lets the shell resolve Labels.dY(). The PDF path is placed between
        // Labels.dy() and Labels.aL() in the arguments.
        Process.Start(new ProcessStartInfo(Labels.dY(), Labels.dy() + PercorsoPdf + Labels.aL()) { UseShellExecute = true });
        MessageBox.Show(this, Labels.dZ(), Text);
    }

    private List<string> Destinatari()
    {
        List<string> indirizzi = _parti.CheckedItems.OfType<PartyItem>()
            .Select(voce => voce.Parte.PecNotifica)
            .Where(pec => pec != Labels.j())
            .ToList();
        indirizzi.AddRange(_altriDestinatari.Text.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Where(indirizzo => indirizzo.Contains('@')));
        return indirizzi.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Needs both an appeal and at least one recipient. Only the appeal file is attached, not the
    /// attachments found by TrovaAllegati.
    /// </summary>
    private void InviaPec()
    {
        SalvaDati();
        string? ricorso = TrovaRicorsoDepositato();
        if (ricorso == null)
        {
            MessageBox.Show(this, Labels.dz() + _avviso.NomeBase + Labels.EA(), Text);
            return;
        }

        List<string> destinatari = Destinatari();
        if (destinatari.Count == 0)
        {
            MessageBox.Show(this, Labels.Ea(), Text);
            return;
        }

        List<PartyInfo> parti = _parti.CheckedItems.OfType<PartyItem>().Select(voce => voce.Parte).ToList();
        string esito = PecSender.A(destinatari, _avviso.OggettoPec, _avviso.BuildPecText(parti), new[] { ricorso }, _avviso.PecAvvocato, _cartella);
        // When the returned string equals Labels.EB(), a fixed message is shown. Otherwise the
        // returned text is embedded in the message.
        MessageBox.Show(this, (esito == Labels.EB() ? Labels.EC() : Labels.Eb() + esito + Labels.ao()) + Labels.Ec(), Text);
    }

    /// <summary>
    /// Does not call SalvaDati, so edits to the date, place or PEC fields are not written back by
    /// this action. The appeal is always first in the list, followed by the attachments in path
    /// order.
    /// </summary>
    private void Deposita()
    {
        if (_deposita == null)
        {
            return;
        }

        string? ricorso = TrovaRicorsoDepositato();
        if (ricorso == null)
        {
            MessageBox.Show(this, Labels.ED(), Text);
            return;
        }

        List<string> allegati = TrovaAllegati(ricorso);
        // With no attachments, filing continues only if the user answers Yes.
        if (allegati.Count == 0 && MessageBox.Show(this, Labels.Ed(), Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            return;
        }

        List<string> documenti = new() { ricorso };
        documenti.AddRange(allegati);
        _deposita(documenti);
    }

    private void OnCreaInvioClick(object? sender, EventArgs e)
    {
        Esegui(CreaCostituzione);
    }

    private void OnInviaPecClick(object? sender, EventArgs e)
    {
        Esegui(InviaPec);
    }

    private void OnDepositaClick(object? sender, EventArgs e)
    {
        Esegui(Deposita);
    }

    private void OnApriCartellaClick(object? sender, EventArgs e)
        => Process.Start(new ProcessStartInfo(Labels.dY(), Labels.aL() + _cartella + Labels.aL()) { UseShellExecute = true });

    /// <summary>
    /// Only the days label is updated here. The notice keeps its old date until an action calls
    /// SalvaDati.
    /// </summary>
    private void OnDataUdienzaChanged(object? sender, EventArgs e)
    {
        AggiornaGiorniUdienza();
    }

    private bool IsRicorso(string percorso)
    {
        // The summary documents written here share the base name but are not the filed appeal.
        return Path.GetFileName(percorso).StartsWith(_avviso.NomeBase, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(percorso, PercorsoPdf, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(percorso, PercorsoDocx, StringComparison.OrdinalIgnoreCase);
    }

    private sealed record PartyItem(PartyInfo Parte, string Testo)
    {
        /// <summary>
        /// The CheckedListBox displays Testo, while the record keeps the PartyInfo used for
        /// recipients and the PEC text.
        /// </summary>
        public override string ToString() => Testo;
    }
}
