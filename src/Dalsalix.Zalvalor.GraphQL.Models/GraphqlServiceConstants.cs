/*
 * Shared string constants: three operation labels for insert, update and delete, plus a queue name
 * and an exchange name.
 */
namespace Dalsalix.Zalvalor.GraphQL.Models;

public static class GraphqlServiceConstants
{
    public const string INSERT_FLAG = "Insert Operation";
    public const string UPDATE_FLAG = "Update Operation";
    public const string DELETE_FLAG = "Delete Operation";

    public const string GraphqlChangeObserverQueueName = "GraphqlChangeObserver";
    public const string GraphQlServiceExchangeName = "GraphQlServiceExchange";
}
