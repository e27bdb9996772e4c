/*
 * Writes exported documents to a file, given fields in column order, optional templates, a minute
 * offset for dates, separators and naming.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Dalsalix.Zalvalor.GraphQL.Models;
using MongoDB.Bson;

namespace Dalsalix.Zalvalor.Infrastructure
{
    public interface IEntityExportService
    {
        Task ExportAsync(IEnumerable<BsonDocument> data, List<string> fields,
            IEnumerable<ColumnTemplate> columnTemplates, int timezoneOffset, string dataSeparator,
            string newLineSeparator, string fileId, string fileNameWithExtension);
    }
}
