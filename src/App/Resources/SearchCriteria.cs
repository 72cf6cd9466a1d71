/*
 * Positional record with value equality; its Candidate list is compared by reference, not by
 * contents.
 */
namespace App.Resources;

public sealed record SearchCriteria(string Unica, List<string> Candidate, string Agenda);
