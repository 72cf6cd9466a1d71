namespace App2;

/// <summary>
/// Un evento del calendario: udienza, promemoria di un termine o voce d'agenda.
/// </summary>
/// <param name="Id">Identificativo stabile dell'evento.</param>
/// <param name="Titolo">Titolo sintetico dell'evento.</param>
/// <param name="Inizio">Data (e ora) di inizio.</param>
/// <param name="ConOra">Vero se l'evento ha un orario; altrimenti occupa l'intera giornata.</param>
/// <param name="Esito">Esito dell'evento; vuoto per gli eventi senza esito.</param>
/// <param name="Luogo">Luogo dell'evento.</param>
/// <param name="Descrizione">Descrizione: fascicolo, parti e annotazioni.</param>
/// <param name="Tipo">Tipo dell'evento.</param>
public sealed record CalendarEntry(string Id, string Titolo, DateTime Inizio, bool ConOra, string Esito, string Luogo, string Descrizione, string Tipo = "");
