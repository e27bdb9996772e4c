/*
 * Builds a delimited text file from Mongo documents and writes it to disk. Each requested field
 * becomes a column and is matched by name to an optional column template. The header uses the
 * template's alias where one is set, and Format renders each cell.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dalsalix.Zalvalor.GraphQL.Models;
using Microsoft.Extensions.Configuration;
using MongoDB.Bson;

namespace Dalsalix.Zalvalor.Infrastructure
{
    /// <summary>
    /// Writes the exported documents as CSV into the folder that configuration ExportDirectory names.
    /// </summary>
    public class EntityExportService : IEntityExportService
    {
        private readonly IConfiguration configuration;

        public EntityExportService(IConfiguration configuration)
        {
            this.configuration = configuration;
        }

        public Task ExportAsync(IEnumerable<BsonDocument> data, List<string> fields,
            IEnumerable<ColumnTemplate> columnTemplates, int timezoneOffset, string dataSeparator,
            string newLineSeparator, string fileId, string fileNameWithExtension)
        {
            // templates is index-aligned with fields; a field with no template, or a null template
            // list, gets null.
            var templates = fields.Select(field => columnTemplates?.FirstOrDefault(t => t.ColumnName == field)).ToList();
            // Example: fields [title, created] with a template aliasing created as Created On
            // gives the header title,Created On when the separator is a comma.
            var header = fields.Select((field, i) =>
                string.IsNullOrEmpty(templates[i]?.AlliesName) ? field : templates[i].AlliesName);
            // A field missing from a document is read as BsonNull and becomes an empty cell;
            // values are written without quoting.
            var rows = data.Select(document => string.Join(dataSeparator,
                fields.Select((field, i) => Format(document.GetValue(field, BsonNull.Value), templates[i], timezoneOffset))));

            var directory = configuration["ExportDirectory"];
            // Creates the folder if it is missing and does nothing if it exists.
            Directory.CreateDirectory(directory);
            // Without a file name the file is fileId.csv; a file of the same name is overwritten.
            var fileName = string.IsNullOrEmpty(fileNameWithExtension) ? $"{fileId}.csv" : fileNameWithExtension;
            return File.WriteAllTextAsync(Path.Combine(directory, fileName),
                string.Join(newLineSeparator, new[] { string.Join(dataSeparator, header) }.Concat(rows)));
        }

        private static string Format(BsonValue value, ColumnTemplate template, int timezoneOffset)
        {
            if (value.IsBsonNull)
            {
                return string.Empty;
            }

            // Dates are shifted only in columns typed DateTime by their template, with
            // timezoneOffset in minutes. Example: 10:00 UTC with offset 330 prints as 15:30 in
            // template.Format.
            if (value.IsValidDateTime && template?.ColumnType == ColumnTypes.DateTime)
            {
                return value.ToUniversalTime().AddMinutes(timezoneOffset).ToString(template.Format, CultureInfo.InvariantCulture);
            }

            // Strings are written raw; any other value uses BsonValue's text form.
            return value.IsString ? value.AsString : value.ToString();
        }
    }
}
