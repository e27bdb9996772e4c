/*
 * Lists the export formats an export request can name; CSV is the only member.
 */
namespace Dalsalix.Zalvalor.GraphQL.Commands
{
    public enum ExportFormats
    {
        CSV,
    }
}
