/*
 * Tests document file attachments: add, list, page and delete over gRPC and HTTP, plus the rules
 * checked by IFileValidationService. Files are attached to a real SalesOrder inserted by AddOrder,
 * because the validation reads that row's sent, approved, closed and released flags. FileCount
 * reads the DocumentsFiles table directly, so stored results are checked without going through the
 * service. The tests cover refusing a repeated MD5 on a record, blocking files on sent, approved
 * or closed records, and moving files only out of a released record.
 */
using System.Text.Json;
using App.Grpc.Protobuf.Common.v1.DTO;
using App.Grpc.Protobuf.Customsharedlib.v1;
using App.Grpc.Protobuf.Customsharedlib.v1.DTO;
using CustomSharedLib.DocumentFileInfo.Features;
using CustomSharedLib.DocumentFileInfo.Models;
using Host;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using static CustomSharedLib.Tests.DocumentCommentTests;

namespace CustomSharedLib.Tests;

public class DocumentFileTests : IClassFixture<HostFixture>
{
    private readonly HostFixture _host;
    private DocumentFile.DocumentFileClient Grpc => _host.Grpc<DocumentFile.DocumentFileClient>();

    public DocumentFileTests(HostFixture host) => _host = host;

    /// <summary>
    /// Every request uses SALESORDER and a URL built from the name; md5 defaults to null, and two
    /// null-MD5 files on one record are both accepted.
    /// </summary>
    private static CreateDocumentFileRequest File(Guid recordId, string name, string md5 = null) => new()
    {
        DocCode = "SALESORDER", RecordId = recordId.ToString(), FileName = name, FileUrl = "http://f/" + name, FileType = "pdf", FileSizeKB = 3, MD5 = md5
    };

    /// <summary>Inserts a SalesOrder directly through the host's context, with the approval flags the test sets.</summary>
    private Task<Guid> AddOrder(Action<SalesOrder> set = null) => _host.InScope(async sp =>
    {
        // All flags keep their defaults unless the set callback changes them before the row is
        // saved.
        var order = new SalesOrder { Id = Guid.NewGuid(), SeriesId = "s", Series = "S", OrderNo = "1", PaymentTermsId = "p", DeliveryTermsId = "d", CustomerId = "c" };
        set?.Invoke(order);
        var context = sp.GetRequiredService<HostDbContext>();
        context.Add(order);
        await context.SaveChangesAsync();
        return order.Id;
    });

    /// <summary>
    /// Counts rows for the record straight from the context in a fresh scope.
    /// </summary>
    private Task<int> FileCount(Guid recordId) =>
        _host.InScope(sp => sp.GetRequiredService<HostDbContext>().Set<DocumentsFiles>().CountAsync(f => f.RecordId == recordId));

    [Fact]
    public async Task Files_are_added_listed_paged_and_deleted_over_grpc()
    {
        var recordId = await AddOrder();
        var added = await Grpc.AddAsync(File(recordId, "a.pdf", "md5-a"));
        Assert.Equal(200, added.Status);
        Assert.Equal("md5-a", added.Data.MD5);
        await Grpc.AddAsync(File(recordId, "b.pdf"));

        var all = await Grpc.GetAllAsync(AllReq("SALESORDER", recordId));
        Assert.Equal(new[] { "a.pdf", "b.pdf" }, all.Data.Items.Select(i => i.FileName).OrderBy(n => n));

        var page = await Grpc.GetPageAsync(PageReq("SALESORDER", recordId, 1));
        Assert.Single(page.Data.Items);
        // TotalItems still reports both files even though page size 1 returns one.
        Assert.Equal(2, page.Data.PageInfo.TotalItems);

        Assert.Equal(200, (await Grpc.DeleteAsync(new CommonActionByIdReqDto { Id = added.Data.Id })).Status);
        // Only the file without an MD5 remains after the delete.
        Assert.Equal(1, await FileCount(recordId));
    }

    [Fact]
    public async Task Files_are_created_with_the_given_id_listed_paged_and_deleted_over_http()
    {
        var id = Guid.NewGuid();
        var recordId = await AddOrder();
        var created = await _host.Post<JsonElement>("CreateDocumentFile", new { id, docCode = "SALESORDER", recordId, fileName = "h.txt", fileUrl = "http://f/h" });
        Assert.Equal(id, created.GetProperty("id").GetGuid());

        var all = await _host.Post<JsonElement>("GetAllDocumentFiles", new { docCode = "SALESORDER", recordId }, HttpMethod.Get);
        Assert.Equal(id, all.GetProperty("items")[0].GetProperty("id").GetGuid());
        var page = await _host.Post<JsonElement>("GetPageDocumentFiles", new { docCode = "SALESORDER", recordId }, HttpMethod.Get);
        Assert.Equal(1, page.GetProperty("pageInfo").GetProperty("totalItems").GetInt32());

        // The HTTP delete uses the DELETE verb, unlike the GET-with-body reads.
        await _host.Post<JsonElement>("DeleteDocumentFile", new { id }, HttpMethod.Delete);
        Assert.Equal(0, await FileCount(recordId));
    }

    [Fact]
    public async Task The_same_md5_twice_on_a_record_is_refused()
    {
        var recordId = await AddOrder();
        Assert.Equal(200, (await Grpc.AddAsync(File(recordId, "x.pdf", "same"))).Status);
        // Same MD5 "same" on the same record: the second add gives 400 with an error mentioning
        // "Duplicated".
        var again = await Grpc.AddAsync(File(recordId, "y.pdf", "same"));
        Assert.Equal(400, again.Status);
        Assert.Contains("Duplicated", string.Join(" ", again.Errors.Values));
    }

    [Fact]
    public async Task Two_files_without_an_md5_are_both_stored_on_a_record()
    {
        var recordId = await AddOrder();
        // A null MD5 does not count as a duplicate, so both adds give 200 and two rows are stored.
        Assert.Equal((200, 200), ((await Grpc.AddAsync(File(recordId, "n1.pdf"))).Status, (await Grpc.AddAsync(File(recordId, "n2.pdf"))).Status));
        Assert.Equal(2, await FileCount(recordId));
    }

    [Fact]
    public async Task Grpc_refuses_an_empty_file_name()
    {
        var recordId = await AddOrder();
        var refused = await Grpc.AddAsync(File(recordId, ""));
        Assert.Equal((400, "ValidationException"), (refused.Status, refused.Title));
        // Refused by validation, and no row is written for the record.
        Assert.Equal(0, await FileCount(recordId));
    }

    [Theory]
    [InlineData("sent", "approver/under approving")]
    [InlineData("approved", "approver/under approving")]
    [InlineData("closed", "closed record")]
    public async Task A_file_is_refused_on_a_record_sent_to_approval_approved_or_closed(string state, string message)
    {
        // Each case sets exactly one of the three flags, so each message is tied to a single
        // state.
        var recordId = await AddOrder(o =>
        {
            o.SentToApprove = state == "sent";
            o.IsApproved = state == "approved";
            o.IsClosed = state == "closed";
        });
        var refused = await Grpc.AddAsync(File(recordId, "z.pdf"));
        Assert.Equal(400, refused.Status);
        Assert.Contains(message, string.Join(" ", refused.Errors.Values));

        // Calling the validation service directly must fail with the same message, raised as a
        // thrown ValidationException instead of a status code.
        var thrown = await Assert.ThrowsAsync<BuildingBlocks.Exceptions.ValidationException>(() =>
            _host.InScope(async sp => { await sp.GetRequiredService<IFileValidationService>().ValidateEditRecordFile("SALESORDER", recordId); return 0; }));
        Assert.Contains(message, thrown.Message);
    }

    [Fact]
    public async Task Grpc_refuses_bad_record_ids_and_missing_doc_code()
    {
        // Guid.Empty is only a placeholder here and is replaced by "bad", so the record id is the
        // one malformed field; badDoc has only an unknown doc code.
        var badRecord = File(Guid.Empty, "q");
        badRecord.RecordId = "bad";
        var badDoc = File(Guid.NewGuid(), "q");
        badDoc.DocCode = "NOPE";
        Assert.Equal(400, (await Grpc.AddAsync(badRecord)).Status);
        Assert.Equal(400, (await Grpc.AddAsync(badDoc)).Status);
        Assert.Equal(400, (await Grpc.GetAllAsync(new CommonGetAllReqDto())).Status);
        // A non-Guid id on delete gives 400.
        Assert.Equal(400, (await Grpc.DeleteAsync(new CommonActionByIdReqDto { Id = "bad" })).Status);
    }

    [Fact]
    public async Task Files_move_to_another_record_only_from_a_released_source()
    {
        // Three orders: a draft source, a released source with one file, and a target.
        var draft = await AddOrder();
        var released = await AddOrder(o => o.IsReleased = true);
        var target = await AddOrder();
        await Grpc.AddAsync(File(released, "m.pdf", "m"));

        var results = await _host.InScope(async sp =>
        {
            var files = sp.GetRequiredService<IFileValidationService>();
            return new[]
            {
                await files.ValidateMoveFiles<SalesOrder>(Guid.NewGuid()),
                await files.ValidateMoveFiles<SalesOrder>(draft),
                await files.ValidateMoveFiles<SalesOrder>(released)
            };
        });
        // An unknown id gives (false, false, "Invalid Source record", 0), and the draft gives
        // (false, true, "Source record is not released", 0); only the released source gives (true,
        // true, null, 1), with 1 matching its one file.
        Assert.Equal((false, false, "Invalid Source record", 0), results[0]);
        Assert.Equal((false, true, "Source record is not released", 0), results[1]);
        Assert.Equal((true, true, null, 1), results[2]);

        // Moving from the unreleased draft throws and moves nothing.
        await Assert.ThrowsAsync<BuildingBlocks.Exceptions.ValidationException>(() => _host.InScope(async sp =>
        {
            await sp.GetRequiredService<IFileValidationService>().MoveFiles<SalesOrder, SalesOrder>(draft, target);
            return 0;
        }));
        await _host.InScope(async sp =>
        {
            await sp.GetRequiredService<IFileValidationService>().MoveFiles<SalesOrder, SalesOrder>(released, target);
            return 0;
        });
        // The released source's one file now counts under the target.
        Assert.Equal(1, await FileCount(target));

        await Assert.ThrowsAsync<BuildingBlocks.Exceptions.ValidationException>(() => _host.InScope(async sp =>
        {
            // The doc-code overload with an unknown target code "NOPE" throws.
            await sp.GetRequiredService<IFileValidationService>().MoveFiles("SALESORDER", released, "NOPE", target);
            return 0;
        }));
    }
}
