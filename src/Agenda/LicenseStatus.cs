using System.Text.Json.Nodes;

namespace Agenda;

/// <summary>
/// Stato dell'abbonamento secondo il servizio di deposito (o la sua copia firmata in locale).
/// </summary>
/// <param name="Consentito">vero se il programma può essere usato</param>
/// <param name="Stato">codice dello stato</param>
/// <param name="Messaggio">messaggio per l'utente</param>
/// <param name="Dettagli">i dati dello stato ricevuti dal servizio</param>
public sealed record LicenseStatus(bool Consentito, string Stato, string Messaggio, JsonObject Dettagli);
