namespace PttConsultazione.Core.Models;

/// <summary>
/// Una novità del confronto tra due letture: il fascicolo, il tipo di novità e le righe di dettaglio.
/// </summary>
public sealed record CourtItem(CaseFile Fascicolo, string Tipo, List<string> Dettaglio);
