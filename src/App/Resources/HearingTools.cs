/*
 * Turns case files into calendar events. ExtractEvents walks every case event and keeps those
 * whose Descrizione matches CaseHearing.HearingPattern with a parsable date not before from,
 * reading the date, optional time, section, kind and outcome from its groups. The title comes from
 * ApplyTemplate filled with values from ResolveCourtAbbreviation, NormalizeText and ClassifyKind,
 * and the id comes from BuildEventId, a hash of the case's identifiers and start time.
 * AbbreviationMap is the static lookup shared by ResolveCourtAbbreviation and NormalizeText.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace App.Resources;

public static class HearingTools
{
    /// <summary>
    /// Lookup from abbreviation to expanded text, using the default ordinal, case-sensitive string
    /// comparer; several keys share one value. The dictionary itself is public and writable, so
    /// entries added or changed at runtime affect both ResolveCourtAbbreviation and NormalizeText.
    /// </summary>
    public static readonly Dictionary<string, string> AbbreviationMap = new()
    {
        [Resources2.Texts.IX()] = Resources2.Texts.Ix(), [Resources2.Texts.IY()] = Resources2.Texts.Iy(), [Resources2.Texts.IZ()] = Resources2.Texts.Iz(), [Resources2.Texts.iA()] = Resources2.Texts.ia(), [Resources2.Texts.iB()] = Resources2.Texts.ib(),
        [Resources2.Texts.iC()] = Resources2.Texts.ic(), [Resources2.Texts.iD()] = Resources2.Texts.id(), [Resources2.Texts.iE()] = Resources2.Texts.ie(), [Resources2.Texts.iF()] = Resources2.Texts.@if(), [Resources2.Texts.iG()] = Resources2.Texts.ig(),
        [Resources2.Texts.iH()] = Resources2.Texts.ih(), [Resources2.Texts.iI()] = Resources2.Texts.ii(), [Resources2.Texts.iJ()] = Resources2.Texts.ij(), [Resources2.Texts.iK()] = Resources2.Texts.ik(), [Resources2.Texts.iL()] = Resources2.Texts.il(),
        [Resources2.Texts.iM()] = Resources2.Texts.im(), [Resources2.Texts.iN()] = Resources2.Texts.@in(), [Resources2.Texts.iO()] = Resources2.Texts.io(), [Resources2.Texts.iP()] = Resources2.Texts.ip(), [Resources2.Texts.iQ()] = Resources2.Texts.iq(),
        [Resources2.Texts.iR()] = Resources2.Texts.ir(), [Resources2.Texts.iS()] = Resources2.Texts.@is(), [Resources2.Texts.iT()] = Resources2.Texts.it(), [Resources2.Texts.iU()] = Resources2.Texts.iu(), [Resources2.Texts.iV()] = Resources2.Texts.iv(),
        [Resources2.Texts.iW()] = Resources2.Texts.iw(), [Resources2.Texts.iX()] = Resources2.Texts.ix(), [Resources2.Texts.iY()] = Resources2.Texts.iy(), [Resources2.Texts.iZ()] = Resources2.Texts.iz(), [Resources2.Texts.JA()] = Resources2.Texts.Ja(),
        [Resources2.Texts.JB()] = Resources2.Texts.Jb(), [Resources2.Texts.JC()] = Resources2.Texts.Jc(), [Resources2.Texts.JD()] = Resources2.Texts.Jd(), [Resources2.Texts.JE()] = Resources2.Texts.Je(), [Resources2.Texts.JF()] = Resources2.Texts.Jf(),
        [Resources2.Texts.JG()] = Resources2.Texts.Jg(), [Resources2.Texts.JH()] = Resources2.Texts.Jh(), [Resources2.Texts.JI()] = Resources2.Texts.Ji(), [Resources2.Texts.JJ()] = Resources2.Texts.Jj(), [Resources2.Texts.JK()] = Resources2.Texts.Jk(),
        [Resources2.Texts.JL()] = Resources2.Texts.Jl(), [Resources2.Texts.JM()] = Resources2.Texts.Jm(), [Resources2.Texts.JN()] = Resources2.Texts.Jn(), [Resources2.Texts.JO()] = Resources2.Texts.Jo(), [Resources2.Texts.JP()] = Resources2.Texts.Jo(),
        [Resources2.Texts.Jp()] = Resources2.Texts.JQ(), [Resources2.Texts.Jq()] = Resources2.Texts.JR(), [Resources2.Texts.Jr()] = Resources2.Texts.JS(), [Resources2.Texts.Js()] = Resources2.Texts.JT(), [Resources2.Texts.Jt()] = Resources2.Texts.JU(),
        [Resources2.Texts.Ju()] = Resources2.Texts.JV(), [Resources2.Texts.Jv()] = Resources2.Texts.JW(), [Resources2.Texts.Jw()] = Resources2.Texts.JX(), [Resources2.Texts.Jx()] = Resources2.Texts.JY(), [Resources2.Texts.Jy()] = Resources2.Texts.JZ(),
        [Resources2.Texts.Jz()] = Resources2.Texts.jA(), [Resources2.Texts.ja()] = Resources2.Texts.jB(), [Resources2.Texts.jb()] = Resources2.Texts.jC(), [Resources2.Texts.jc()] = Resources2.Texts.jD(), [Resources2.Texts.jd()] = Resources2.Texts.jE(),
        [Resources2.Texts.je()] = Resources2.Texts.jF(), [Resources2.Texts.jf()] = Resources2.Texts.jG(), [Resources2.Texts.jg()] = Resources2.Texts.jH(), [Resources2.Texts.jh()] = Resources2.Texts.jI(), [Resources2.Texts.ji()] = Resources2.Texts.jJ(),
        [Resources2.Texts.jj()] = Resources2.Texts.jK(), [Resources2.Texts.jk()] = Resources2.Texts.jL(), [Resources2.Texts.jl()] = Resources2.Texts.jM(), [Resources2.Texts.jm()] = Resources2.Texts.jN(), [Resources2.Texts.jn()] = Resources2.Texts.jO(),
        [Resources2.Texts.jo()] = Resources2.Texts.jP(), [Resources2.Texts.jp()] = Resources2.Texts.jQ(), [Resources2.Texts.jq()] = Resources2.Texts.jR(), [Resources2.Texts.jr()] = Resources2.Texts.jS(), [Resources2.Texts.js()] = Resources2.Texts.jT(),
        [Resources2.Texts.jt()] = Resources2.Texts.jU(), [Resources2.Texts.ju()] = Resources2.Texts.dl(), [Resources2.Texts.jV()] = Resources2.Texts.jv(), [Resources2.Texts.jW()] = Resources2.Texts.jw(), [Resources2.Texts.jX()] = Resources2.Texts.jw(),
        [Resources2.Texts.jx()] = Resources2.Texts.jY(), [Resources2.Texts.jy()] = Resources2.Texts.jY(), [Resources2.Texts.jZ()] = Resources2.Texts.jz(), [Resources2.Texts.KA()] = Resources2.Texts.Ka(), [Resources2.Texts.KB()] = Resources2.Texts.Kb(),
        [Resources2.Texts.KC()] = Resources2.Texts.Kc(), [Resources2.Texts.KD()] = Resources2.Texts.Kd(), [Resources2.Texts.KE()] = Resources2.Texts.Ke(), [Resources2.Texts.KF()] = Resources2.Texts.Kf(), [Resources2.Texts.KG()] = Resources2.Texts.dh(),
        [Resources2.Texts.Kg()] = Resources2.Texts.KH(), [Resources2.Texts.Kh()] = Resources2.Texts.KI(), [Resources2.Texts.Ki()] = Resources2.Texts.KJ(), [Resources2.Texts.Kj()] = Resources2.Texts.KK(), [Resources2.Texts.Kk()] = Resources2.Texts.KL(),
        [Resources2.Texts.Kl()] = Resources2.Texts.KM(), [Resources2.Texts.Km()] = Resources2.Texts.KN(), [Resources2.Texts.Kn()] = Resources2.Texts.KO(), [Resources2.Texts.Ko()] = Resources2.Texts.KP(), [Resources2.Texts.Kp()] = Resources2.Texts.KQ(),
        [Resources2.Texts.Kq()] = Resources2.Texts.KR(), [Resources2.Texts.Kr()] = Resources2.Texts.KS(), [Resources2.Texts.Ks()] = Resources2.Texts.KT(), [Resources2.Texts.Kt()] = Resources2.Texts.KU(), [Resources2.Texts.Ku()] = Resources2.Texts.KV(),
        [Resources2.Texts.Kv()] = Resources2.Texts.KW(), [Resources2.Texts.Kw()] = Resources2.Texts.KX(), [Resources2.Texts.Kx()] = Resources2.Texts.KY(), [Resources2.Texts.Ky()] = Resources2.Texts.KY(), [Resources2.Texts.KZ()] = Resources2.Texts.Kz(),
        [Resources2.Texts.kA()] = Resources2.Texts.ka()
    };

    /// <summary>
    /// Tries the sources in a fixed order and returns the first hit: a non-blank personali entry
    /// for the exact name, then the IA(), IB() and IC() patterns, else the name unchanged. The
    /// first and third patterns look up their trimmed group 1 in AbbreviationMap and keep it as is
    /// when it is absent; the second uses the group without any lookup.
    /// </summary>
    public static string ResolveCourtAbbreviation(string name, System.Collections.Generic.IReadOnlyDictionary<string, string> personali = null)
    {
        string custom;
        // The custom value is trimmed before the blank check and before being returned, so
        // surrounding whitespace never reaches the caller; a null value in personali would throw
        // on Trim.
        if (personali != null && personali.TryGetValue(name, out custom) && custom.Trim() != Resources2.Texts.E())
        {
            return custom.Trim();
        }
        Match match = System.Text.RegularExpressions.Regex.Match(name, Resources2.Texts.IA());
        if (match.Success)
        {
            string key = match.Groups[1].Value.Trim();
            string expanded;
            return Resources2.Texts.Ia() + (AbbreviationMap.TryGetValue(key, out expanded) ? expanded : key);
        }
        match = System.Text.RegularExpressions.Regex.Match(name, Resources2.Texts.IB());
        if (match.Success)
        {
            // Uses the same Ib() prefix as the IC() branch below; the two differ only in the
            // AbbreviationMap lookup.
            return Resources2.Texts.Ib() + match.Groups[1].Value.Trim();
        }
        match = System.Text.RegularExpressions.Regex.Match(name, Resources2.Texts.IC());
        if (match.Success)
        {
            string key = match.Groups[1].Value.Trim();
            string expanded;
            return Resources2.Texts.Ib() + (AbbreviationMap.TryGetValue(key, out expanded) ? expanded : key);
        }
        return name;
    }

    /// <summary>
    /// Uppercases the text wrapped between two copies of bA(), applies three fixed replacements,
    /// expands abbreviations only when the If() pattern matches, then applies two cleanup
    /// replacements and trims; Trim removes only leading and trailing whitespace.
    /// </summary>
    public static string NormalizeText(string text)
    {
        string result = Resources2.Texts.bA() + text.ToUpperInvariant() + Resources2.Texts.bA();
        result = System.Text.RegularExpressions.Regex.Replace(result, Resources2.Texts.Ic(), Resources2.Texts.ID());
        result = System.Text.RegularExpressions.Regex.Replace(result, Resources2.Texts.Id(), Resources2.Texts.IE());
        result = System.Text.RegularExpressions.Regex.Replace(result, Resources2.Texts.Ie(), Resources2.Texts.IF());
        if (System.Text.RegularExpressions.Regex.IsMatch(result, Resources2.Texts.If()))
        {
            // Longer keys are replaced first, so a shorter key inside a longer one cannot split
            // it. Each pass runs over earlier expansions too, so an expansion that contains
            // another key is expanded again. Keys under 4 characters are applied only by
            // ResolveCourtAbbreviation.
            foreach (string key in AbbreviationMap.Keys.OrderByDescending((string x) => x.Length))
            {
                if (key.Length >= 4)
                {
                    // Regex.Escape makes each key match literally between the IG() and Ig()
                    // patterns; without it, a key containing characters such as a dot or a
                    // parenthesis would be read as pattern syntax.
                    result = System.Text.RegularExpressions.Regex.Replace(result, Resources2.Texts.IG() + System.Text.RegularExpressions.Regex.Escape(key) + Resources2.Texts.Ig(), AbbreviationMap[key]);
                }
            }
        }
        // The inner replacement runs first and the outer one runs on its result; both replace with
        // bA().
        result = System.Text.RegularExpressions.Regex.Replace(System.Text.RegularExpressions.Regex.Replace(result, Resources2.Texts.IH(), Resources2.Texts.bA()), Resources2.Texts.gW(), Resources2.Texts.bA());
        return result.Trim();
    }

    /// <summary>
    /// Checks four case-insensitive patterns in order and returns the label of the first match, so
    /// text matching several gets the earliest one's label; anything else comes back uppercased
    /// with the invariant culture.
    /// </summary>
    public static string ClassifyKind(string text)
    {
        if (System.Text.RegularExpressions.Regex.IsMatch(text, Resources2.Texts.Ih(), RegexOptions.IgnoreCase))
        {
            return Resources2.Texts.hq();
        }
        if (System.Text.RegularExpressions.Regex.IsMatch(text, Resources2.Texts.II(), RegexOptions.IgnoreCase))
        {
            return Resources2.Texts.Ii();
        }
        if (System.Text.RegularExpressions.Regex.IsMatch(text, Resources2.Texts.IJ(), RegexOptions.IgnoreCase))
        {
            return Resources2.Texts.Ij();
        }
        if (System.Text.RegularExpressions.Regex.IsMatch(text, Resources2.Texts.IK(), RegexOptions.IgnoreCase))
        {
            return Resources2.Texts.Ik();
        }
        return text.ToUpperInvariant();
    }

    public static string BuildEventId(CaseFile caseFile, System.DateTime start)
    {
        // The constructor arguments are only capacity hints, for 4 literal characters and 5
        // formatted holes; ToStringAndClear at the end returns the pooled buffer, so the handler
        // must not be used afterwards.
        System.Runtime.CompilerServices.DefaultInterpolatedStringHandler key = new(4, 5);
        key.AppendFormatted(caseFile.Corte);
        key.AppendLiteral(Resources2.Texts.fL());
        key.AppendFormatted(caseFile.Registro);
        key.AppendLiteral(Resources2.Texts.fL());
        key.AppendFormatted(caseFile.Numero);
        key.AppendLiteral(Resources2.Texts.IL());
        key.AppendFormatted(caseFile.Anno);
        key.AppendLiteral(Resources2.Texts.fL());
        // start is formatted with the Il() format string, so the precision of that format decides
        // which start times count as the same event.
        key.AppendFormatted(start, Resources2.Texts.Il());
        // SHA-1 yields 20 bytes, written as 40 lowercase hex characters after the hQ() prefix; the
        // same case fields and start always give the same id.
        return Resources2.Texts.hQ() + System.Convert.ToHexString(SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(key.ToStringAndClear()))).ToLowerInvariant();
    }

    /// <summary>
    /// A blank template or one equal to IM() falls back to eo(). When the Im() value is null or
    /// empty, the IN() pattern is removed from the template before substitution. Each key is then
    /// replaced as In()+key+IO() by ordinal string replacement in dictionary order, so a value
    /// containing another placeholder can be replaced by a later pass. values must contain the Im()
    /// key, or the indexer throws KeyNotFoundException.
    /// </summary>
    public static string ApplyTemplate(string template, System.Collections.Generic.IDictionary<string, string> values)
    {
        if (string.IsNullOrWhiteSpace(template) || template == Resources2.Texts.IM())
        {
            template = Resources2.Texts.eo();
        }
        if (string.IsNullOrEmpty(values[Resources2.Texts.Im()]))
        {
            template = System.Text.RegularExpressions.Regex.Replace(template, Resources2.Texts.IN(), Resources2.Texts.E());
        }
        string result = template;
        foreach (KeyValuePair<string, string> item in values)
        {
            result = result.Replace(Resources2.Texts.In() + item.Key + Resources2.Texts.IO(), item.Value);
        }
        // Every Io() match in the filled text becomes bA(), and the result is trimmed.
        return System.Text.RegularExpressions.Regex.Replace(result, Resources2.Texts.Io(), Resources2.Texts.bA()).Trim();
    }

    /// <summary>
    /// Returns one event per matching case event, in case order and then event order; sigle is
    /// passed to ResolveCourtAbbreviation as its personali overrides.
    /// </summary>
    public static List<CalendarEvent> ExtractEvents(IEnumerable<CaseFile> cases, System.DateTime from, string template, System.Collections.Generic.IReadOnlyDictionary<string, string> sigle = null)
    {
        List<CalendarEvent> events = new List<CalendarEvent>();
        foreach (CaseFile caseFile in cases)
        {
            foreach (CaseEvent entry in caseFile.Eventi)
            {
                Match match = CaseHearing.HearingPattern.Match(entry.Descrizione);
                if (!match.Success)
                {
                    continue;
                }
                DateTime? parsed = DateParser.ParseDay(match.Groups[1].Value);
                // The comparison includes the time of day, so a parsed value earlier in the same
                // day than from is skipped.
                if (!parsed.HasValue || parsed.GetValueOrDefault() < from)
                {
                    continue;
                }
                System.DateTime day = parsed.GetValueOrDefault();
                bool hasTime = match.Groups[2].Success;
                string time = hasTime
                    ? int.Parse(match.Groups[2].Value).ToString(Resources2.Texts.IP()) + Resources2.Texts.Cj() + match.Groups[3].Value
                    : Resources2.Texts.E();
                // With groups 2 and 3 as hour 9 and minutes 30, start is the day plus 9 hours and
                // 30 minutes; without group 2, start stays at the parsed day and hasTime is false.
                // The time text joins the hour formatted with IP() and the minutes as captured.
                System.DateTime start = hasTime
                    ? day.AddHours(int.Parse(match.Groups[2].Value)).AddMinutes(int.Parse(match.Groups[3].Value))
                    : day;
                string section = match.Groups[4].Value;
                // Sections matching Ip() get the IQ() prefix; all others are used as captured.
                if (System.Text.RegularExpressions.Regex.IsMatch(section, Resources2.Texts.Ip()))
                {
                    section = Resources2.Texts.IQ() + section;
                }
                // Splits at the first BT() only, so outcome keeps any later separators; with no
                // separator, outcome is E().
                string[] parts = match.Groups[5].Value.Split(Resources2.Texts.BT(), 2, StringSplitOptions.None);
                string kind = parts[0];
                string outcome = ((parts.Length > 1) ? parts[1] : Resources2.Texts.E());
                // Proponente and Resistente are used unless they equal E(); otherwise Parti is
                // split once at Iq(), giving the applicant the first part and the respondent the
                // rest, or E() when Parti has no separator.
                string applicant = ((caseFile.Proponente != Resources2.Texts.E()) ? caseFile.Proponente : caseFile.Parti.Split(Resources2.Texts.Iq(), 2, StringSplitOptions.None)[0]);
                string respondent = (caseFile.Resistente != Resources2.Texts.E()) ? caseFile.Resistente : (Enumerable.ElementAtOrDefault(caseFile.Parti.Split(Resources2.Texts.Iq(), 2, StringSplitOptions.None), 1) ?? Resources2.Texts.E());
                string title = ApplyTemplate(template, new Dictionary<string, string>
                {
                    [Resources2.Texts.Im()] = time,
                    [Resources2.Texts.IR()] = ResolveCourtAbbreviation(caseFile.Corte, sigle), [Resources2.Texts.Ir()] = section, [Resources2.Texts.IS()] = NormalizeText(applicant),
                    [Resources2.Texts.Is()] = NormalizeText(respondent), [Resources2.Texts.IT()] = ClassifyKind(kind), [Resources2.Texts.It()] = caseFile.Rg, [Resources2.Texts.IU()] = kind,
                    [Resources2.Texts.Iu()] = caseFile.Corte
                });
                // The id depends only on the case fields and start, so extracting again yields the
                // same ids, and two hearings of one case at the same start share one id.
                string id = BuildEventId(caseFile, start);
                // The outcome segment with its IW() prefix is added only when outcome differs from
                // E().
                string description = caseFile.Corte + Resources2.Texts.cL() + caseFile.Rg + Resources2.Texts.IV() + section + Resources2.Texts.cL() + caseFile.Parti + Resources2.Texts.Iv() + kind
                    + ((outcome != Resources2.Texts.E()) ? (Resources2.Texts.IW() + outcome) : Resources2.Texts.E()) + Resources2.Texts.Iw();
                // ClassifyKind(kind) is computed again here and matches the value used in the
                // title.
                events.Add(new CalendarEvent(id, title, start, hasTime, outcome, caseFile.Corte, description, ClassifyKind(kind)));
            }
        }
        return events;
    }
}
