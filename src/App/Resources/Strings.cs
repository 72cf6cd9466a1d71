/*
 * Declares a static string array shared across the assembly, left unassigned here.
 */
namespace App.Resources
{
    internal sealed class Strings
    {
        internal static string[] ImageExtensions;
    }
}
