namespace Agenda;

/// <summary>
/// Un documento del fascicolo come lo elenca la pagina degli allegati del portale.
/// </summary>
public sealed class Document
{
    public string Id { get; set; } = "";
    public string Tipo { get; set; } = "";
    public string Parte { get; set; } = "";
    public string Data { get; set; } = "";
    public string NomeFile { get; set; } = "";
    /// <summary>Indirizzo da cui il documento si scarica con la sessione del browser.</summary>
    public string Url { get; set; } = "";
}

/// <summary>Il documento salvato su disco.</summary>
public sealed record ConvertedDocument(string Percorso);

/// <summary>Avanzamento di un'operazione: fatte su totale (totale 0 se non noto) e il testo da mostrare.</summary>
public sealed record DownloadProgress(int Fatte, int Totale, string Testo);
