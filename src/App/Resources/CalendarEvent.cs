using System;

namespace App.Resources;

/// <summary>
/// Un evento del calendario delle udienze.
/// </summary>
/// <param name="Id">Identificativo dell'evento.</param>
/// <param name="ConOra">Presenza di un'ora reale (falso = solo data).</param>
public sealed record CalendarEvent(string Id, string Titolo, DateTime Inizio, bool ConOra, string Esito, string Luogo, string Descrizione, string Tipo = "");
