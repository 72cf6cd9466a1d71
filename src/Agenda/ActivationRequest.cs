namespace Agenda;

/// <summary>
/// Dati della registrazione al servizio di deposito, come li raccoglie la finestra di attivazione.
/// </summary>
public sealed record ActivationRequest(
    string Nome,
    string Cognome,
    string Email,
    string CodiceFiscale,
    string PartitaIva,
    string Studio,
    string SdiOPec,
    string Indirizzo,
    bool AccettaCondizioni,
    bool ApprovaClausole,
    string Cap,
    string Comune,
    string Provincia,
    string Password);
