/*
 * Lists glyph choices numbered from zero in declared order, so reordering changes their integer
 * values.
 */
namespace PttStile
{
    public enum Glifo
    {
        /// <summary>
        /// Zero value, which default(Glifo) yields when nothing is set.
        /// </summary>
        Nessuno,
        Aggiorna,
        Documento,
        Documenti,
        Cartella,
        Letto,
        TuttiLetti,
        Calendario,
        Stop,
        Scarica,
        Cerca,
        Impostazioni,
        Chiave,
        Licenza,
        Esci,
        Casa,
        Corte,
        Segnale,
        Google,
        Salva,
        Verifica,
        Carta,
        Stampa,
        TiTrovo,
        Pulsante
    }
}
