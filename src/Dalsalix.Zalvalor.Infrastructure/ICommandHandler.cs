/*
 * An async handler for one command type, returning its response type.
 */
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.Infrastructure
{
    public interface ICommandHandler<TCommand, TResponse>
    {
        Task<TResponse> HandleAsync(TCommand command);
    }
}
