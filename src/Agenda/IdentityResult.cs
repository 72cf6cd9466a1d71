namespace Agenda;

/// <summary>
/// Esito del controllo della sessione del portale.
/// </summary>
/// <param name="Collegato">vero se la pagina mostra un utente collegato</param>
/// <param name="TestoPagina">testo della pagina letta, vuoto se non collegato</param>
/// <param name="Testo">messaggio che descrive l'esito</param>
public sealed record IdentityResult(bool Collegato, string TestoPagina, string Testo);
