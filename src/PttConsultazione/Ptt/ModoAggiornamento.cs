/*
 * Declares three modes; a default-initialized value is Automatico, numbered zero.
 */
namespace PttConsultazione.Ptt
{
    public enum ModoAggiornamento
    {
        Automatico,
        Completo,
        UnaCorte
    }
}
