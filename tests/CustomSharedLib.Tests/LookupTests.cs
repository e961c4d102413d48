/*
 * Tests lookups by document code over gRPC, over HTTP and directly through the lookup service and
 * the query extensions. The constructor seeds three sales orders once per host; later test
 * instances find orders present and skip seeding, which is why the ids live in a static array. A
 * lookup item carries the entity id, a text made of series plus order number, and a Kv map of the
 * lookup fields. Paging, ordering, filters and search all come from the request.
 */
using System.Text.Json;
using App.Grpc.Protobuf.Common.v1.DTO;
using App.Grpc.Protobuf.CustomSharedLib.v1;
using App.Grpc.Protobuf.CustomSharedLib.v1.DTO;
using CustomSharedLib.LookupConfigs;
using BuildingBlocks.Core.Model;
using CustomSharedLib.Configurations;
using Host;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace CustomSharedLib.Tests;

public class LookupTests : IClassFixture<HostFixture>
{
    private readonly HostFixture _host;
    /// <summary>
    /// Static, so every test instance sees the ids the first constructor stored. Orders[0], [1] and
    /// [2] are SO-0001 in USD, SO-0002 in EUR and SO-0100 in USD.
    /// </summary>
    private static readonly Guid[] Orders = [Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid()];
    private GrpcCustomLookup.GrpcCustomLookupClient Client => _host.Grpc<GrpcCustomLookup.GrpcCustomLookupClient>();

    public LookupTests(HostFixture host)
    {
        _host = host;
        // A constructor cannot await, so the seeding is waited on synchronously.
        _host.InScope(async sp =>
        {
            var context = sp.GetRequiredService<HostDbContext>();
            // Seeding only into an empty table keeps repeated constructor runs from adding
            // duplicate orders.
            if (context.Set<SalesOrder>().Any()) return 0;
            var numbers = new[] { ("0001", "USD"), ("0002", "EUR"), ("0100", "USD") };
            for (var i = 0; i < numbers.Length; i++)
                context.Set<SalesOrder>().Add(new SalesOrder
                {
                    Id = Orders[i], SeriesId = "s", Series = "SO-", OrderNo = numbers[i].Item1, CurrencyId = numbers[i].Item2,
                    PaymentTermsId = "p", DeliveryTermsId = "d", OrderDate = new DateTime(2024, 1, i + 1, 0, 0, 0, DateTimeKind.Utc), CustomFields = new()
                });
            return await context.SaveChangesAsync();
        }).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Ordering by OrderNo descending gives 0100, 0002, 0001. Page index 1 with size 2 returns the
    /// first two, and three items make two pages.
    /// </summary>
    [Fact]
    public async Task Lookup_by_doc_code_orders_pages_and_returns_id_text_and_lookup_values_over_grpc()
    {
        var res = await Client.LookupByDocCodeAsync(new LookupByDocCodeRequest
        {
            DocCode = "SALESORDER", GrpcReq = new CommonGetPageReqDto { PageIndex = 1, PageSize = 2, Orders = { ["OrderNo"] = CommonPropOrderValue.Desc } }
        });
        Assert.Equal(200, res.Status);
        Assert.Equal((3, 2), (res.Data.PageInfo.TotalItems, res.Data.PageInfo.TotalPages));
        Assert.Equal(new[] { "SO-0100", "SO-0002" }, res.Data.Items.Select(i => i.Text));
        var first = res.Data.Items[0];
        Assert.Equal(Orders[2].ToString(), first.Id);
        Assert.Equal(("SO-", "0100", "USD"), (first.Kv["Series"], first.Kv["OrderNo"], first.Kv["CurrencyId"]));
    }

    [Fact]
    public async Task Lookup_by_doc_code_searches_the_searchable_fields_over_http()
    {
        // A search for "0002" over the searchable fields matches only the EUR order.
        var res = await _host.Post<JsonElement>("LookupByDocCodePage", new { docCode = "SALESORDER", grpcReq = new { search = "0002" } }, HttpMethod.Get);
        var item = Assert.Single(res.GetProperty("items").EnumerateArray());
        Assert.Equal(Orders[1].ToString(), item.GetProperty("id").GetString());
        Assert.Equal("SO-0002", item.GetProperty("text").GetString());

        // The USD filter leaves 0001 and 0100, so totalItems is 2. An order value of 1 for OrderNo
        // puts 0100 on the single-item page, so here 1 sorts descending.
        var page = await _host.Post<JsonElement>("LookupByDocCodePage", new
        {
            docCode = "SALESORDER", grpcReq = new { pageIndex = 1, pageSize = 1, filters = new { CurrencyId = new { value = "USD" } }, orders = new { OrderNo = 1 } }
        }, HttpMethod.Get);
        Assert.Equal(Orders[2].ToString(), Assert.Single(page.GetProperty("items").EnumerateArray()).GetProperty("id").GetString());
        Assert.Equal(2, page.GetProperty("pageInfo").GetProperty("totalItems").GetInt32());
    }

    [Fact]
    public async Task Lookup_filters_and_rejects_an_unknown_doc_code()
    {
        var filtered = await Client.LookupByDocCodeAsync(new LookupByDocCodeRequest
        {
            DocCode = "SALESORDER", GrpcReq = new CommonGetPageReqDto { Filters = { ["CurrencyId"] = new CommonPropFilterItemDto { Value = "EUR" } } }
        });
        Assert.Equal(Orders[1].ToString(), Assert.Single(filtered.Data.Items).Id);

        // An unknown document code answers 400 and names the code in the errors, instead of
        // returning an empty list.
        var unknown = await Client.LookupByDocCodeAsync(new LookupByDocCodeRequest { DocCode = "NOPE" });
        Assert.Equal(400, unknown.Status);
        Assert.Contains("Invalid DocCode:NOPE", string.Join(" ", unknown.Errors.Values));
    }

    /// <summary>
    /// The lookup must apply the caller's IsEnabled = false rather than force enabled rows, so only
    /// the category created without IsEnabled comes back.
    /// </summary>
    [Fact]
    public async Task Lookup_honours_the_callers_own_IsEnabled_filter()
    {
        var categories = _host.Grpc<GrpcDynamicFieldCategory.GrpcDynamicFieldCategoryClient>();
        var docId = await _host.DocumentId("SALESORDER");
        var off = (await categories.AddAsync(new CreateDynamicFieldCategoryRequest { CategoryName = "L-Off", DocumentId = docId })).Data.Id;
        await categories.AddAsync(new CreateDynamicFieldCategoryRequest { CategoryName = "L-On", IsEnabled = true, DocumentId = docId });

        var res = await Client.LookupByDocCodeAsync(new LookupByDocCodeRequest
        {
            DocCode = "DynamicFieldCategories", GrpcReq = new CommonGetPageReqDto { Filters = { ["IsEnabled"] = new CommonPropFilterItemDto { Value = "false" } } }
        });
        Assert.Equal(200, res.Status);
        Assert.Equal(off, Assert.Single(res.Data.Items).Id);
    }

    [Fact]
    public async Task The_same_lookup_serves_order_validation_and_the_dictionary()
    {
        // The id list narrows the lookup. The list of lookable documents must include SALESORDER
        // and give every entry a code.
        var lookup = await _host.InScope(sp => sp.GetRequiredService<ICustomEntityLookup>()
            .GetCustomLookupByDocCode("SALESORDER", NullLogger.Instance, [Orders[0].ToString()]));
        Assert.Contains(lookup.Items, i => i.Id == Orders[0].ToString());

        var documents = await _host.InScope(sp => sp.GetRequiredService<ICustomEntityLookup>().GetAllDocumentsCanLookup());
        Assert.Contains(documents, d => d.DocCode == "SALESORDER");
        Assert.All(documents, d => Assert.NotNull(d.DocCode));
    }

    [Fact]
    public async Task Lookup_search_matches_a_non_text_field_by_its_value()
    {
        // FilterEntities is reached through the concrete lookup type. Searching "0002" on OrderNo
        // finds only Orders[1], and "x" on a numeric field does not empty the result. ExchangeRate
        // "1" is expected to match all three seeded orders, showing a non-text field matched by
        // its value.
        var ids = await _host.InScope(sp =>
        {
            var lookup = (CustomEntityLookup<DbContext>)sp.GetRequiredService<ICustomEntityLookup>();
            List<Guid> Find(Dictionary<string, object> search) =>
                lookup.FilterEntities(typeof(SalesOrder), null, null, null, search, null).Cast<SalesOrder>().Select(o => o.Id).ToList();
            return Task.FromResult((Find(new() { ["OrderNo"] = "0002", ["PaymentTermNumberOfDays"] = "x" }), Find(new() { ["ExchangeRate"] = "1" })));
        });
        Assert.Equal([Orders[1]], ids.Item1);
        Assert.Equal(3, ids.Item2.Count);
    }

    /// <summary>
    /// An in-memory entity for the lookup extension: Code is the searchable lookup text, Rank a
    /// searchable integer, Level a plain nullable integer and IsEnabled a filterable flag.
    /// </summary>
    private record Tagged : Aggregate<Guid>
    {
        [Searchable, IsLookup(true)] public string Code { get; set; }
        [Searchable] public int Rank { get; set; }
        public int? Level { get; set; }
        public bool IsEnabled { get; set; }
    }

    [Fact]
    public async Task Dynamic_lookup_keeps_the_source_and_the_callers_filters_and_searches_non_text_fields()
    {
        var (eur, searched) = await _host.InScope(sp =>
        {
            var db = sp.GetRequiredService<HostDbContext>();
            // The lookup keeps the source query's Where, so only the EUR order is left; a search
            // for "0100" keeps only SO-0100.
            return Task.FromResult((db.Set<SalesOrder>().Where(o => o.CurrencyId == "EUR").GetCustomLookup<SalesOrder, Guid>(db, NullLogger.Instance, null, null, null, null).ToList(),
                db.Set<SalesOrder>().GetCustomLookup<SalesOrder, Guid>(db, NullLogger.Instance, null, "0100", null, null).ToList()));
        });
        Assert.Equal(Orders[1].ToString(), Assert.Single(eur).Id);
        Assert.Equal("SO-0100", Assert.Single(searched).Text);

        var rows = new List<Tagged> { new() { Id = Guid.NewGuid(), Code = "a", Rank = 2, Level = 5 }, new() { Id = Guid.NewGuid(), Code = "b2", Rank = 7, IsEnabled = true } }.AsQueryable();
        // With no DbContext the extension works on the in-memory rows, always filtered to
        // IsEnabled false. Search "2" matches Rank 2 of "a" and the Code "b2", but "b2" is enabled
        // and dropped. Search "b" therefore finds nothing.
        List<string> Texts(string search) => rows.GetCustomLookup<Tagged, Guid>(null, NullLogger.Instance, null, search,
            new Dictionary<string, CommonPropFilterItemDto> { ["IsEnabled"] = new() { Value = "false" } }, null).Select(i => i.Text).ToList();
        Assert.Equal(["a"], Texts("2"));
        Assert.Empty(Texts("b"));
        // ApplyDynamicFilters turns "5" into the nullable integer Level and matches row "a".
        Assert.Equal("a", Assert.Single(rows.ApplyDynamicFilters(new Dictionary<string, object> { ["Level"] = "5" })).Code);
    }
}
