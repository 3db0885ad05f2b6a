/*
 * Holds whether a server runs in Azure and its Azure type; both are required when created.
 */
using static SQLTempo.GLOBALVARIABLES;

namespace SQLTempo
{
    internal class GlobalProperty
    {
        public required bool IsAzure { get; set; }
        public required string AzureType { get; set; }
    }
}
