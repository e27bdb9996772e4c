/*
 * Carries one data change event as plain strings: its type, name, data and two JSON payloads.
 */
namespace Dalsalix.Zalvalor.GraphQL.Models;

public class GraphQlDataChangeEvent
{
    public string EventType { get; set; }
    public string JsonPayload { get; set; }
    public string EventTriggeredByJsonPayload { get; set; }
    public string EventName { get; set; }
    public string EventData { get; set; }
}
