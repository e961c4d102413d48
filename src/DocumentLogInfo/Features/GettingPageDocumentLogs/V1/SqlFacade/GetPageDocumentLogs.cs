/*
 * Builds one page of document logs from a stored procedure instead of EF queries. The handler
 * picks the database facade for the document log table and runs GetPageStructure with the
 * request's filter and paging values. It expects the rows to end with one row carrying
 * TotalCounts. The rows before that are mapped to DocumentLogResult, and the paging data is
 * derived from the total and the requested page.
 */
using App.Grpc.Protobuf.Common.v1.DTO;
using CustomSharedLib.ApiClientExtension.DataBase.SQLServer.ExecuteCommand;
using CustomSharedLib.ApiClientExtension.DataBase.SQLServer.Factories;
using CustomSharedLib.CacheService;
using CustomSharedLib.DocumentLogInfo.Contract;
using CustomSharedLib.DocumentLogInfo.Mappers;
using CustomSharedLib.DocumentLogInfo.Models;
using FluentValidation;
using Mapster;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Distributed;
using System.Data;

namespace CustomSharedLib.DocumentLogInfo.Features.GettingPageDocumentLogs.V1.SqlFacade
{
    /// <summary>
    /// The page of logs and its paging data as the stored procedure gives them; the EF version in
    /// the parent namespace is the one the endpoint sends.
    /// </summary>
    public record GetPageDocumentLogsResult(List<DocumentLogResult> Items, PageInfoResDto PageInfo);

    /// <summary>
    /// دریافت صفحه بندی شده لاگ های سند
    /// </summary>
    public record GetPageDocumentLogs:FilterData, IQuery<GetPageDocumentLogsResult>;


    public class GetPageDocumentLogsValidator : AbstractValidator<GetPageDocumentLogs>
    {
        public GetPageDocumentLogsValidator()
        {
            // Paging rules come from the shared IncludeValidatePageInfo extension; nothing else in
            // the filter is checked here.
            this.IncludeValidatePageInfo();
        }

    }
    public class GetPageDocumentLogsHandler : IQueryHandler<GetPageDocumentLogs, GetPageDocumentLogsResult>
    {
        private readonly IDocumentLogManager _TracingLogManager;
        private readonly GetDataBaseService _GetDataBaseService;
        private readonly DocumentLogMansper _TracingLogMansper;

        public GetPageDocumentLogsHandler(IDocumentLogManager TracingLogManager, GetDataBaseService GetDataBaseService, DocumentLogMansper TracingLogMansper)
        {
            _TracingLogManager = TracingLogManager;
            _GetDataBaseService = GetDataBaseService;
            _TracingLogMansper = TracingLogMansper;
        }

        public async Task<GetPageDocumentLogsResult> Handle(GetPageDocumentLogs request, CancellationToken cancellationToken)
        {



            PageInfoResDto PageInfo = new();
            var facade = _GetDataBaseService.GetFacade(SchemaTableNames.DocumentLogTableName);

            var rows = await _GetDataBaseService
                                        .QueryDbItems("GetPageStructure",facade, request);

            // The last row is taken as the paging row, so the procedure must return it even when
            // the page has no items. The items are every row before it.
            var pageInfoRow = rows.Last();
            var itemRows = rows.SkipLast(1);

            // Column names are matched with ordinal, case-sensitive string Equals. A missing
            // TotalCounts value yields 0, which gives no next page and a PageCount of 0.
            var totalRecords = Convert.ToInt32(pageInfoRow.Filter(x => x.ColumnName.Equals("TotalCounts"))
                      .Select(x => x.ColumnValue)
                       .FirstOrDefault());
                // Example: PageNumber 2, PageSize 10 and TotalCounts 25 give HasNextPage true (20
                // < 25), HasPreviousPage true and PageCount 3 (the ceiling of 2.5). Page 3 of the
                // same set gives HasNextPage false, since 30 is not below 25.
                PageInfo = new()
                {
                    TotalRecords = totalRecords,
                    HasNextPage =
                                    (request.PageNumber * request.PageSize) < totalRecords ? true : false,
                    HasPreviousPage = request.PageNumber <= 1 ? false : true,
                    PageNo = request.PageNumber,
                    PageSize = request.PageSize,
                    PageCount = (int)Math.Ceiling((Convert.ToSingle(totalRecords) / request.PageSize))
                };

            // Only the item rows are mapped, so the paging row never appears in Items.
            var ResultRecords =
                   _GetDataBaseService.Map<DocumentLogs, DocumentLogResult>(itemRows);


            return new GetPageDocumentLogsResult(ResultRecords, PageInfo);
        }


    }
}
