/*
 * Builds a hearing notice from a case file and renders it as styled document rows and as a PEC
 * message body. Create cleans the lawyer's name and runs ParseParties over the case detail lines
 * to collect parties, counsel, PEC addresses, tax codes and acts. It then takes the earliest
 * activity on or after the given date as the hearing. ParseParties is a single pass in which a
 * current party and a state label decide what each line means. BuildSummaryRows and BuildPecText
 * read the parsed data, and their wording switches when the hearing, or the notice date if there
 * is none, is on or after CutoffDate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Labels = Resources.Labels;

namespace App2;

/// <summary>
/// Avviso d'udienza ricavato da un fascicolo: parti, difensori e testi per il documento e la PEC.
/// </summary>
public sealed class HearingNotice
{
    // Soglia: dal 2027 cambiano le diciture dell'avviso
    public static readonly DateTime CutoffDate = new(2027, 1, 1);

    /// <summary>
    /// The patterns are compiled once and shared by every instance; SectionRegex also ends
    /// multi-line names and blocks party detection on section lines.
    /// </summary>
    private static readonly Regex SectionRegex = new(Labels.PX(), RegexOptions.Compiled);
    private static readonly Regex TaxCodeRegex = new(Labels.Px(), RegexOptions.Compiled);
    private static readonly Regex PecRegex = new(Labels.PY(), RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public CaseFile Fascicolo { get; init; } = new();
    public string Avvocato { get; set; } = "";
    public string PecAvvocato { get; set; } = "";
    public List<PartyInfo> Parti { get; set; } = new();
    public List<string> Atti { get; set; } = new();
    /// <summary>
    /// Null when no activity falls on or after the given date; output then prints Labels.ow()
    /// instead of a date, and the cutoff checks fall back to Data.
    /// </summary>
    public DateTime? Udienza { get; set; }
    public string Luogo { get; set; } = "";
    public DateTime Data { get; set; } = DateTime.Today;

    /// <summary>Data dell'avviso: undici giorni prima della data indicata.</summary>
    public static DateTime NoticeDate(DateTime data) => data.Date.AddDays(-11);

    /// <summary>
    /// Decides the role wording in PartyRole and BuildSummaryRows: true when the register equals
    /// Labels.mY() or the court name contains either of two labels, ignoring case.
    /// </summary>
    public bool SecondoGrado =>
        Fascicolo.Registro == Labels.mY() ||
        Fascicolo.Corte.Contains(Labels.oF(), StringComparison.OrdinalIgnoreCase) ||
        Fascicolo.Corte.Contains(Labels.of(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns every party flagged Assistita when at least one is flagged; otherwise returns at
    /// most the first party on side Labels.oH(), so the list can be empty. It is recomputed on each
    /// access.
    /// </summary>
    public List<PartyInfo> Assistite =>
        Parti.Any(p => p.Assistita) ? Parti.Where(p => p.Assistita).ToList()
        : Parti.Where(p => p.Lato == Labels.oH()).Take(1).ToList();

    /// <summary>
    /// Except removes the parties returned by Assistite and also yields each remaining item only
    /// once.
    /// </summary>
    public List<PartyInfo> AltreParti => Parti.Except(Assistite).ToList();

    public string NomeBase =>
        $"{Labels.oG()}{Fascicolo.Registro}{Labels.x()}{Fascicolo.Numero}{Labels.q()}{Fascicolo.Anno}";

    /// <summary>
    /// Costruisce l'avviso a partire da un fascicolo + dati avvocato.
    /// </summary>
    public static HearingNotice Create(CaseFile f, string avvocato, DateTime data)
    {
        // The date is stored without its time of day so later comparisons work day by day.
        HearingNotice doc = new()
        {
            Fascicolo = f,
            Avvocato = CleanLawyerName(avvocato),
            Data = data.Date
        };

        // Matching uses the raw lawyer name rather than the cleaned one, and doc.Atti is filled in
        // place.
        doc.Parti = ParseParties(f, avvocato, out var pec, doc.Atti);
        doc.PecAvvocato = pec;

        // Prima udienza in calendario a partire dalla data indicata.
        doc.Udienza = f.Attivita()
            .Where(e => e.Data.Date >= data.Date)
            .OrderBy(e => e.Data)
            .Select(e => (DateTime?)e.Data)
            .FirstOrDefault();

        return doc;
    }

    /// <summary>Estrae le parti e la PEC dell'avvocato dai dettagli del fascicolo.</summary>
    public static List<PartyInfo> ParseParties(CaseFile f, string avvocato, out string pecAvvocato,
                                               List<string>? atti = null)
    {
        // Only the first address found while in the matched-lawyer state is kept.
        pecAvvocato = "";
        List<PartyInfo> parti = new();
        // Lines are trimmed once, so prefix checks and the upper-case continuation test ignore
        // indentation.
        List<string> dettagli = f.Dettaglio.Select(d => d.Trim()).ToList();
        // Stays null until the first party header, so earlier lines can only register acts,
        // because those four header checks run before the null test.
        PartyInfo? corrente = null;
        string stato = "";

        for (var i = 0; i < dettagli.Count; i++)
        {
            var riga = dettagli[i];
            // Blank lines are skipped here and also end a multi-line name in LeggiNome.
            if (riga == "") continue;

            if (riga.StartsWith(Labels.og(), StringComparison.OrdinalIgnoreCase))
            {
                // The slice drops the first 12 characters of the header line; the rest, plus any
                // upper-case continuation lines, becomes the party name.
                AggiungiParte(Labels.oH(), LeggiNome(ref i, riga[12..])); continue;
            }
            if (riga.StartsWith(Labels.oh(), StringComparison.OrdinalIgnoreCase))
            {
                AggiungiParte(Labels.oI(), LeggiNome(ref i, riga[11..])); continue;
            }
            if (riga.StartsWith(Labels.oi(), StringComparison.OrdinalIgnoreCase))
            {
                // If the line has no colon, IndexOf returns -1, so inizio is 0 and the whole line
                // is read as the name.
                var inizio = riga.IndexOf(':') + 1;
                AggiungiParte(Labels.oJ(), LeggiNome(ref i, riga[inizio..])); continue;
            }
            if (riga.StartsWith(Labels.oj(), StringComparison.OrdinalIgnoreCase))
            {
                // Entering the act state lets following upper-case lines start new parties through
                // the check near the end of the loop.
                stato = Labels.oK();
                // When the next line matches Labels.ok(), its first group is appended to the act
                // after Labels.oL().
                Match mData = i + 1 < dettagli.Count ? Regex.Match(dettagli[i + 1], Labels.ok()) : Match.Empty;
                var atto = riga[4..].Trim() + (mData.Success ? Labels.oL() + mData.Groups[1].Value : "");
                // Empty or already listed acts are skipped, and nothing is collected when the
                // caller passes no list.
                if (atti != null && atto != "" && !atti.Contains(atto))
                    atti.Add(atto);
                continue;
            }

            if (corrente is not null)
            {
                if (riga.StartsWith(Labels.ol(), StringComparison.OrdinalIgnoreCase))
                {
                    var difensore = LeggiNome(ref i, riga[10..]);
                    // Only the first counsel read for a party is kept; later ones still change the
                    // state.
                    corrente.Difensore = corrente.Difensore == "" ? difensore : corrente.Difensore;
                    stato = Labels.oM();
                    // When the counsel matches the lawyer, the party becomes Assistita and the
                    // state changes, so the next PEC goes to pecAvvocato instead of PecDifensore.
                    if (LawyerMatches(difensore, avvocato))
                    {
                        corrente.Assistita = true;
                        stato = Labels.om();
                    }
                    continue;
                }

                // A PEC line is routed by state to the lawyer, the party's counsel or the party
                // itself, and only the first address per target is kept. In any other state the
                // line is consumed and dropped.
                Match mPec = PecRegex.Match(riga);
                if (mPec.Success)
                {
                    var pec = mPec.Groups[1].Value.Trim().TrimEnd(';', ',').ToLowerInvariant();
                    if (stato == Labels.om())
                    {
                        if (pecAvvocato == "") pecAvvocato = pec;
                    }
                    else if (stato == Labels.oM())
                    {
                        if (corrente.PecDifensore == "") corrente.PecDifensore = pec;
                    }
                    else if (stato == Labels.oN())
                    {
                        if (corrente.PecParte == "") corrente.PecParte = pec;
                    }
                    continue;
                }

                // This line marks the party as constituted only while a counsel state is active;
                // otherwise it is just skipped.
                if (riga.StartsWith(Labels.on(), StringComparison.OrdinalIgnoreCase))
                {
                    if (stato == Labels.oM() || stato == Labels.om())
                        corrente.Costituita = true;
                    continue;
                }

                // CF: solo quando si stanno leggendo i dati della parte
                if (stato == Labels.oN() && corrente.CodiceFiscale == "")
                {
                    // A tax code is read only in the party state and only while none is stored
                    // yet.
                    Match mCf = TaxCodeRegex.Match(riga);
                    if (mCf.Success)
                    {
                        corrente.CodiceFiscale = mCf.Groups[1].Value;
                        continue;
                    }
                }

                // In act or counsel states, a non-section line that matches Labels.oO() and is
                // followed by a line matching Labels.oo() is read as a name. A known name makes
                // that party current again; an unknown one is added on side Labels.oI().
                if ((stato == Labels.oK() || stato == Labels.oM() || stato == Labels.om())
                    && !SectionRegex.IsMatch(riga) && Regex.IsMatch(riga, Labels.oO()) && i + 1 < dettagli.Count
                    && Regex.IsMatch(dettagli[i + 1], Labels.oo(), RegexOptions.IgnoreCase))
                {
                    var nome = LeggiNome(ref i, riga);
                    // Names are compared exactly and case-sensitively, so differently spelled
                    // repeats become separate parties.
                    var esistente = parti.FirstOrDefault(p => p.Nome == nome);
                    if (esistente != null)
                    {
                        corrente = esistente;
                        stato = Labels.oN();
                    }
                    else
                    {
                        AggiungiParte(Labels.oI(), nome);
                    }
                }
            }
        }

        // parti citate negli eventi del fascicolo: risultano costituite
        foreach (var parte in parti.Where(p => !p.Costituita))
        {
            // A party is marked constituted if an event description starts with Labels.mO() and
            // contains Labels.UR() followed by the party name, ignoring case. Regex.Escape keeps
            // dots or brackets in the name literal.
            if (f.Eventi.Any(e => e.Descrizione.StartsWith(Labels.mO(), StringComparison.OrdinalIgnoreCase)
                && Regex.IsMatch(e.Descrizione, Labels.UR() + Regex.Escape(parte.Nome), RegexOptions.IgnoreCase)))
                parte.Costituita = true;
        }
        return parti;

        // The loop index is passed by ref, so continuation lines consumed here are not processed
        // again by the main loop.
        string LeggiNome(ref int i, string inizio)
        {
            // il nome può proseguire sulle righe successive scritte in maiuscolo
            var nome = inizio.Trim();
            // Continuation stops at a blank line, a section line, a line starting with '(', '-',
            // '[' or Labels.Py(), or any line that still changes under ToUpperInvariant, such as
            // one with lower-case letters.
            while (i + 1 < dettagli.Count
                && dettagli[i + 1] != ""
                && !SectionRegex.IsMatch(dettagli[i + 1])
                && !dettagli[i + 1].StartsWith('(')
                && !dettagli[i + 1].StartsWith('-')
                && !dettagli[i + 1].StartsWith(Labels.Py())
                && !dettagli[i + 1].StartsWith('[')
                && dettagli[i + 1] == dettagli[i + 1].ToUpperInvariant())
            {
                // The index is advanced before reading, so i ends on the last line joined.
                nome = nome + Labels.x() + dettagli[++i];
            }
            // Matches of Labels.Jh() are replaced with Labels.x() before the final trim.
            return Regex.Replace(nome, Labels.Jh(), Labels.x()).Trim();
        }

        // Makes the new party current and resets the state to the party state, so following PEC
        // and tax code lines attach to it.
        void AggiungiParte(string lato, string nome)
        {
            corrente = new PartyInfo { Lato = lato, Nome = nome };
            parti.Add(corrente);
            stato = Labels.oN();
        }
    }

    /// <summary>Vero se tutte le parole significative del nome dell'avvocato compaiono nel difensore.</summary>
    public static bool LawyerMatches(string difensore, string avvocato)
    {
        // Word order is ignored and the counsel name may hold extra words. Lawyer tokens of two
        // characters or fewer and three label words are dropped, and if nothing remains the result
        // is false, so an empty lawyer name never matches.
        HashSet<string> parole = NameTokens(difensore);
        List<string> cercate = NameTokens(avvocato)
            .Where(t => t.Length > 2 && t != Labels.Ji() && t != Labels.JJ() && t != Labels.Jj())
            .ToList();
        return cercate.Count > 0 && cercate.All(parole.Contains);
    }

    private static HashSet<string> NameTokens(string testo)
    {
        StringBuilder sb = new();
        // FormD splits accented letters into a base letter plus a combining mark; dropping the
        // marks and upper-casing makes "Niccolò" and "NICCOLO" give the same token.
        var normalizzato = testo.Normalize(NormalizationForm.FormD);
        for (var k = 0; k < normalizzato.Length; k++)
        {
            var c = normalizzato[k];
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(char.ToUpperInvariant(c));
        }
        // Splits on the Labels.mP() pattern, drops empty pieces and collapses duplicates.
        return Regex.Split(sb.ToString(), Labels.mP()).Where(t => t != "").ToHashSet();
    }

    /// <summary>
    /// Removes matches of Labels.oP() ignoring case, then title-cases what remains.
    /// </summary>
    public static string CleanLawyerName(string nome) =>
        ToTitleCase(Regex.Replace(nome.Trim(), Labels.oP(), "", RegexOptions.IgnoreCase));

    /// <summary>
    /// The text is lower-cased and title-cased under culture Labels.Nz(). Matches of Labels.op()
    /// are then lower-cased again, and each match of Labels.oQ() is replaced according to its first
    /// group. Any group value outside the four listed gives Labels.Up().
    /// </summary>
    public static string ToTitleCase(string testo) =>
        Regex.Replace(
            Regex.Replace(
                new CultureInfo(Labels.Nz()).TextInfo.ToTitleCase(testo.Trim().ToLowerInvariant()),
                Labels.op(),
                m => m.Value.ToLowerInvariant()),
            Labels.oQ(),
            m =>
            {
                var sigla = m.Groups[1].Value;
                return sigla == Labels.Ul() ? Labels.Un()
                    : sigla == Labels.UM() ? Labels.UO()
                    : sigla == Labels.Um() ? Labels.Uo()
                    : sigla == Labels.UN() ? Labels.UP()
                    : Labels.Up();
            });

    /// <summary>
    /// Sides Labels.oH() and Labels.oI() get first- or second-instance wording; any other side gets
    /// Labels.@or().
    /// </summary>
    public string PartyRole(PartyInfo parte)
    {
        if (parte.Lato == Labels.oH()) return SecondoGrado ? Labels.oq() : Labels.Kf();
        if (parte.Lato == Labels.oI()) return SecondoGrado ? Labels.oR() : Labels.KG();
        return Labels.@or();
    }

    /// <summary>
    /// For example, ["A", "", "B", "C"] gives "A" + Labels.r() + "B" + Labels.oS() + "C"; one item
    /// is returned alone, and none gives "".
    /// </summary>
    private static string JoinList(IEnumerable<string> voci)
    {
        List<string> elenco = voci.Where(v => v != "").ToList();
        if (elenco.Count > 1)
            return string.Join(Labels.r(), elenco.Take(elenco.Count - 1)) + Labels.oS() + elenco[elenco.Count - 1];
        return string.Concat(elenco);
    }

    /// <summary>Righe del documento, ciascuna con il proprio stile.</summary>
    public List<TextRow> BuildSummaryRows()
    {
        CaseFile f = Fascicolo;
        // The comparison includes the cutoff day itself; the hearing date wins over the notice
        // date when both exist.
        var nuovo = (Udienza ?? Data) >= CutoffDate;
        var formula = nuovo ? Labels.oT() : Labels.os();
        var giudice = nuovo ? Labels.oU() : Labels.ot();
        var rito = nuovo ? Labels.oV() : Labels.ou();
        // Matches of Labels.ov() in the court name are rewritten to Labels.oW() before
        // upper-casing.
        var corte = Regex.Replace(f.Corte.Trim(), Labels.ov(), Labels.oW(), RegexOptions.IgnoreCase).ToUpperInvariant();
        var udienza = Udienza?.ToString(Labels.aa(), CultureInfo.InvariantCulture) ?? Labels.ow();

        List<PartyInfo> assistite = Assistite;
        var nomiAssistite = JoinList(assistite.Select(p =>
            ToTitleCase(p.Nome) + (p.CodiceFiscale != "" ? Labels.UQ() + p.CodiceFiscale + Labels.v() : "")));

        string ruolo;
        // No assisted party gives the default role for side Labels.oH(); one uses PartyRole;
        // several use a plural label chosen by the first party's side.
        if (assistite.Count == 0)
            ruolo = SecondoGrado ? Labels.oq() : Labels.Kf();
        else if (assistite.Count == 1)
            ruolo = PartyRole(assistite[0]);
        else if (assistite[0].Lato == Labels.oH())
            ruolo = SecondoGrado ? Labels.ox() : Labels.oX();
        else if (assistite[0].Lato == Labels.oI())
            ruolo = SecondoGrado ? Labels.oy() : Labels.oY();
        else
            ruolo = Labels.oZ();

        // Counterparts exclude parties on the first assisted party's side, or on side Labels.oH()
        // when none is assisted.
        List<string> controparti = AltreParti
            .Where(p => p.Lato != (assistite.FirstOrDefault()?.Lato ?? Labels.oH()))
            .Select(p => p.Nome)
            .ToList();
        // Used only when there are more than two acts; removing Labels.Uq() matches can merge
        // variants of the same act.
        List<string> attiDistinti = Atti.Select(a => Regex.Replace(a, Labels.Uq(), "")).Distinct().ToList();

        string elencoAtti;
        // With three stored acts the text is Labels.oz() + "3" + Labels.PA() + the distinct list +
        // Labels.v(). The count uses Atti, so merged variants still count.
        if (Atti.Count == 0)
            elencoAtti = "";
        else if (Atti.Count <= 2)
            elencoAtti = JoinList(Atti);
        else
            elencoAtti = $"{Labels.oz()}{Atti.Count}{Labels.PA()}{JoinList(attiDistinti)}{Labels.v()}";

        // Labels.PB() is inserted only for the short form of one or two acts.
        var fraseAtti = elencoAtti != "" ? Labels.Pa() + (Atti.Count > 2 ? "" : Labels.PB()) + elencoAtti : "";
        // Leading zeros are trimmed, so "03" becomes "3".
        var sezione = f.Sezione.Trim() != "" ? Labels.Pb() + f.Sezione.Trim().TrimStart('0') : "";
        // Built from AltreParti, not controparti, so constituted parties on the assisted side are
        // also listed.
        List<string> costituite = AltreParti.Where(p => p.Costituita).Select(p => ToTitleCase(p.Nome)).ToList();

        // Rows are in document order, each with its own style key. In the second row, Replace
        // turns the separator between section and case number into Labels.Br().
        return new List<TextRow>
        {
            new(Labels.OD(), corte),
            new(Labels.Od(), JoinList(new[] { sezione, $"{f.Registro}{Labels.oL()}{f.Numero}{Labels.kD()}{f.Anno}" }
                .Where(s => s != "")).Replace(Labels.oS(), Labels.Br())),
            new(Labels.Od(), Labels.PC() + udienza),
            new(Labels.Op(), ""),
            new(Labels.OD(), Labels.Pc()),
            new(Labels.Od(), Labels.Oo() + formula + Labels.v()),
            new(Labels.Op(), ""),
            new(Labels.PD(), $"{Labels.Pd()}{Avvocato}{Labels.PE()}{nomiAssistite}{Labels.Pe()}{ruolo}{Labels.PF()}"
                + (controparti.Count > 0 ? Labels.Pf() + JoinList(controparti.Select(ToTitleCase)) : "")
                + fraseAtti + Labels.hs()),
            new(Labels.Od(), Labels.PG()),
            new(Labels.Oe(), Labels.Pg() + udienza + Labels.jp()),
            new(Labels.Oe(), $"{Labels.PH()}{(nuovo ? Labels.PI() : Labels.Ph())}{Labels.Pi()}{rito}{Labels.PJ()}{Labels.Pj()}{giudice}{Labels.x()}"
                + Labels.PK()),
            new(Labels.Oe(), $"{Labels.PH()}{(nuovo ? Labels.PL() : Labels.Pk())}{Labels.bh()}{rito}{Labels.Pl()}"
                + Labels.PM()),
            new(Labels.Od(), Labels.Pm()),
            new(Labels.OD(), Labels.PN()),
            new(Labels.PD(), Labels.Pn() + formula + Labels.PO()
                + (PecAvvocato != "" ? Labels.PP() + PecAvvocato + Labels.aR() : Labels.Po())),
            new(Labels.PD(), costituite.Count > 0 ? Labels.PQ() + JoinList(costituite) + Labels.Pq() : Labels.Pp()),
            new(Labels.Op(), ""),
            new(Labels.PD(), (Luogo.Trim() != "" ? Luogo.Trim() + Labels.r() : "")
                + Data.ToString(Labels.aa(), CultureInfo.InvariantCulture)),
            new(Labels.OE(), Labels.PR() + Avvocato),
            new(Labels.OE(), Labels.Pr()),
        };
    }

    /// <summary>
    /// The date here uses the current culture, unlike the invariant formatting in BuildSummaryRows.
    /// </summary>
    public string OggettoPec =>
        $"{Labels.PS()}{Fascicolo.Registro}{Labels.x()}{Fascicolo.Numero}{Labels.kD()}{Fascicolo.Anno}{Labels.Br()}{Fascicolo.CorteBreve}"
        + (Udienza is DateTime giorno ? $"{Labels.Ps()}{giorno.ToString(Labels.aa())}" : "");

    /// <summary>Testo della PEC con l'elenco dei destinatari da notificare.</summary>
    public string BuildPecText(IEnumerable<PartyInfo> destinatari)
    {
        // Uses the same cutoff rule as BuildSummaryRows.
        var nuovo = (Udienza ?? Data) >= CutoffDate;
        List<PartyInfo> assistite = Assistite;
        StringBuilder sb = new();
        sb.AppendLine(nuovo ? Labels.Pt() : Labels.PT());
        sb.AppendLine();

        var intro = $"{Labels.Pd()}{Avvocato}{Labels.PE()}{JoinList(assistite.Select(p => ToTitleCase(p.Nome)))}{Labels.PU()}"
            + $"{Labels.Pu()}{Fascicolo.Registro}{Labels.oL()}{Fascicolo.Numero}{Labels.kD()}{Fascicolo.Anno}{Labels.x()}"
            + $"{Labels.PV()}{ToTitleCase(Regex.Replace(Fascicolo.Corte, Labels.ov(), Labels.oW(), RegexOptions.IgnoreCase))}";
        var quando = Udienza is DateTime giorno
            ? $"{Labels.Pv()}{giorno.ToString(Labels.aa())}{Labels.aR()}"
            : Labels.aR();
        sb.AppendLine(intro + quando);

        // The recipients are enumerated once, so both the count check and the loop see the same
        // items.
        List<PartyInfo> elenco = destinatari.ToList();
        if (elenco.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine(Labels.PW());
            foreach (var parte in elenco)
            {
                // The counsel name is shown only when both the counsel's PEC and name are known;
                // the address printed is PecNotifica.
                sb.AppendLine(Labels.KJ() + ToTitleCase(parte.Nome)
                    + (parte.PecDifensore != "" && parte.Difensore != "" ? Labels.Pw() + ToTitleCase(parte.Difensore) : "")
                    + Labels.p() + parte.PecNotifica + Labels.v());
            }
        }

        sb.AppendLine();
        sb.AppendLine($"{Labels.PR()}{Avvocato}");
        // The lawyer's PEC line is written only when parsing found one.
        if (PecAvvocato != "")
            sb.AppendLine(PecAvvocato);
        return sb.ToString();
    }

    /// <summary>
    /// Pairs a style key with the text of one document row.
    /// </summary>
    public sealed record TextRow(string Stile, string Testo);
}
