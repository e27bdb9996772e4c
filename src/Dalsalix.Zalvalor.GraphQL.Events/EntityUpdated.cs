/*
 * Two plain data classes carry an entity update event, one with extra root and observable
 * identifiers plus a JSON snapshot, and each renders its changed values as text through an
 * identical PrintUpdates.
 */
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Dalsalix.Zalvalor.GraphQL.Events;

public class EntityUpdated
{
    public string EntityName { get; set; }
    public string EntityFullName { get; set; }
    public string Filter { get; set; }
    public string IncQuery { get; set; }
    /// <summary>
    /// Maps each updated field name to its new value; PrintUpdates reads only this map.
    /// </summary>
    public Dictionary<string, object> AfterUpdate { get; set; }

    public string PrintUpdates()
    {
        // A null or empty map yields a fixed message, so callers never get an empty string.
        if (AfterUpdate == null || AfterUpdate.Count.Equals(0))
        {
            return "No update from pds update command handler";
        }

        var builder = new StringBuilder();
        foreach (var (key, value) in AfterUpdate)
        {
            // Each entry becomes one line, so {"Name": "A"} gives "Name : A" plus a newline, in
            // dictionary enumeration order.
            builder.AppendLine($"{key} : {value}");
        }

        return builder.ToString();
    }
}

public class ExecuteEntityUpdated
{
    public string RootObservableEntityId { get; set; }

    public string RootObservableEntityName { get; set; }
    public string RootObservableEntityFullName { get; set; }

    public string ObservableEntityId { get; set; }
    public string ObservableEntityName { get; set; }

    public string ObservableEntityFullName { get; set; }
    public string Filter { get; set; }
    public string IncQuery { get; set; }
    public Dictionary<string, object> AfterUpdate { get; set; }

    /// <summary>
    /// PrintUpdates does not read this snapshot.
    /// </summary>
    public JObject EntityLatestData { get; set; }

    public string PrintUpdates()
    {
        if (AfterUpdate == null || AfterUpdate.Count.Equals(0))
        {
            return "No update from pds update command handler";
        }

        var builder = new StringBuilder();
        foreach (var (key, value) in AfterUpdate)
        {
            builder.AppendLine($"{key} : {value}");
        }

        return builder.ToString();
    }
}
