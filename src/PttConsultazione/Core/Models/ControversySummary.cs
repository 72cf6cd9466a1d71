namespace PttConsultazione.Core.Models;

/// <summary>
/// Una controversia come la elenca la ricerca di una corte: i campi del riepilogo e gli indirizzi
/// delle sue pagine (dettaglio, allegati, udienze).
/// </summary>
public sealed class ControversySummary
{
    public string Numero { get; set; } = Resources2.Texts.E();
    public string Anno { get; set; } = Resources2.Texts.E();
    public string Tipo { get; set; } = Resources2.Texts.E();
    public string Proponente { get; set; } = Resources2.Texts.E();
    public string Resistente { get; set; } = Resources2.Texts.E();
    public string UrlDettaglio { get; set; } = Resources2.Texts.E();
    public string UrlAllegati { get; set; } = Resources2.Texts.E();
    public string UrlUdienze { get; set; } = Resources2.Texts.E();
}
