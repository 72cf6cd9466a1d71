namespace Agenda;

/// <summary>
/// Un profilo salvato: l'abbonamento al servizio di deposito registrato nella sua cartella dei dati.
/// </summary>
/// <param name="Id">nome della cartella del profilo</param>
/// <param name="Nome">nome dell'intestatario, come salvato dal servizio</param>
/// <param name="CodiceFiscale">codice fiscale dell'intestatario</param>
/// <param name="Descrizione">stato dell'ultima verifica dell'abbonamento</param>
public sealed record Subscription(string Id, string Nome, string CodiceFiscale, string Descrizione);
