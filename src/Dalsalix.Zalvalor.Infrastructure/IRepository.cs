/*
 * Inserts an object into a named collection.
 */
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.Infrastructure
{
    public interface IRepository
    {
        Task SaveAsync(object item, string collectionName);
    }
}
