// The pieces that SqlFacade/GetPageDocumentLogs.cs (the stored-procedure version of the log page) names.
// AddCustomSharedLib registers the ones its handler takes, since the host's MediatR scan registers
// that handler too.
using CustomSharedLib.ApiClientExtension.DataBase.SQLServer.Factories;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using System.Data;

namespace CustomSharedLib.ApiClientExtension.DataBase.SQLServer.Factories
{
    /// <summary>
    /// The table a stored procedure reads, on the connection it runs on.
    /// </summary>
    public record DataBaseFacade(string TableName, string ConnectionString);
}

namespace CustomSharedLib.ApiClientExtension.DataBase.SQLServer.ExecuteCommand
{
    /// <summary>
    /// Paging of a stored-procedure query; pages are 1-based.
    /// </summary>
    public record FilterData
    {
        public int PageNumber { get; init; } = 1;
        public int PageSize { get; init; } = 10;
    }

    public static class FilterDataValidation
    {
        /// <summary>
        /// The page rules shared by every FilterData query: a positive page number and size.
        /// </summary>
        public static void IncludeValidatePageInfo<T>(this AbstractValidator<T> validator) where T : FilterData
        {
            validator.RuleFor(x => x.PageNumber).GreaterThan(0);
            validator.RuleFor(x => x.PageSize).GreaterThan(0);
        }
    }

    public class PageInfoResDto
    {
        public int TotalRecords { get; set; }
        public bool HasNextPage { get; set; }
        public bool HasPreviousPage { get; set; }
        public int PageNo { get; set; }
        public int PageSize { get; set; }
        public int PageCount { get; set; }
    }

    public record DbColumnValue(string ColumnName, object ColumnValue);

    /// <summary>
    /// One row of a stored-procedure result, as its column/value pairs.
    /// </summary>
    public class DbRow : List<DbColumnValue>
    {
        public IEnumerable<DbColumnValue> Filter(Func<DbColumnValue, bool> predicate) => this.Where(predicate);
    }

    /// <summary>
    /// Runs SQL Server stored procedures on the DefaultConnection database.
    /// </summary>
    public class GetDataBaseService(IConfiguration configuration)
    {
        public DataBaseFacade GetFacade(string tableName) =>
            new(tableName, configuration.GetConnectionString("DefaultConnection"));

        /// <summary>
        /// Runs the procedure with the table name and the filter's page as parameters and returns
        /// every row it yields.
        /// </summary>
        public async Task<List<DbRow>> QueryDbItems(string procedureName, DataBaseFacade facade, FilterData filter)
        {
            await using var connection = new SqlConnection(facade.ConnectionString);
            await using var command = new SqlCommand(procedureName, connection) { CommandType = CommandType.StoredProcedure };
            command.Parameters.AddWithValue("@TableName", facade.TableName);
            command.Parameters.AddWithValue("@PageNumber", filter.PageNumber);
            command.Parameters.AddWithValue("@PageSize", filter.PageSize);
            await connection.OpenAsync();
            await using var reader = await command.ExecuteReaderAsync();
            var rows = new List<DbRow>();
            while (await reader.ReadAsync())
            {
                var row = new DbRow();
                for (var i = 0; i < reader.FieldCount; i++)
                    row.Add(new DbColumnValue(reader.GetName(i), reader.IsDBNull(i) ? null : reader.GetValue(i)));
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// Reads each row into TIn by column name, then maps it to TOut.
        /// </summary>
        public List<TOut> Map<TIn, TOut>(IEnumerable<DbRow> rows) =>
            rows.Select(r => r.ToDictionary(c => c.ColumnName, c => c.ColumnValue).Adapt<TIn>().Adapt<TOut>()).ToList();
    }
}

namespace CustomSharedLib.CacheService
{
    public static class SchemaTableNames
    {
        public const string DocumentLogTableName = "tblDocumentLogs";
    }
}

namespace CustomSharedLib.DocumentLogInfo.Contract
{
    public interface IDocumentLogManager
    {
    }

    public class DocumentLogManager : IDocumentLogManager
    {
    }
}

namespace CustomSharedLib.DocumentLogInfo.Mappers
{
    public class DocumentLogMansper
    {
    }
}
