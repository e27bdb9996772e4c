/*
 * Describes an export request: which fields, filter, sort and page of records to read, and how to
 * write them out. CSV is the only format, with comma and newline separators by default, and column
 * templates shape the output.
 */
using Dalsalix.Zalvalor.GraphQL.Models;
using System.Collections.Generic;
using System.Linq;

namespace Dalsalix.Zalvalor.GraphQL.Commands
{
    public class ExportEntityDataCommand
    {
        /// <summary>
        /// The defaults ask for the first page of ten records with data returned and no count,
        /// while TimezoneOffset stays 0.
        /// </summary>
        public ExportEntityDataCommand()
        {
            Format = ExportFormats.CSV;
            DataSeparator = ",";
            NewLineSeparator = "\n";
            FileNameWithExtension = "";
            ColumnTemplates = Enumerable.Empty<ColumnTemplate>();

            ReturnData = true;
            PageNumber = 1;
            PageSize = 10;
        }

        /// <summary>
        /// The constructor leaves this null, as it does Filter and Sort, unlike ColumnTemplates,
        /// which starts as an empty sequence.
        /// </summary>
        public List<string> ProjectedFields { get; set; }

        public string Filter { get; set; }

        public string Sort { get; set; }

        public bool ReturnCount { get; set; }

        public bool ReturnData { get; set; }

        public string TypeName { get; set; }

        public string TypeFullName { get; set; }

        public int PageNumber { get; set; }

        public int PageSize { get; set; }

        public string EntityName { get; set; }

        public string FullName { get; set; }

        public string FileId { get; set; }

        public string FileNameWithExtension { get; set; }

        public string FilterQuery { get; set; }

        public ExportFormats Format { get; set; }

        public IEnumerable<ColumnTemplate> ColumnTemplates { get; set; }

        public string DataSeparator { get; set; }

        public string NewLineSeparator { get; set; }

        public int TimezoneOffset { get; set; }
    }
}
