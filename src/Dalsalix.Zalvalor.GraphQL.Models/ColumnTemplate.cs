/*
 * Describes one column by its name, AlliesName, a column type and a format string.
 */
namespace Dalsalix.Zalvalor.GraphQL.Models;

public class ColumnTemplate
{
    public string ColumnName { get; set; }
    public string AlliesName { get; set; }
    public ColumnTypes ColumnType { get; set; }
    public string Format { get; set; }

    /// <summary>
    /// Sets every member to a value, so the strings start empty and not null, and the type starts
    /// as Default.
    /// </summary>
    public ColumnTemplate()
    {
        ColumnName = string.Empty;
        AlliesName = string.Empty;
        ColumnType = ColumnTypes.Default;
        Format = string.Empty;
    }
}

public enum ColumnTypes
{
    Default,
    DateTime
}
