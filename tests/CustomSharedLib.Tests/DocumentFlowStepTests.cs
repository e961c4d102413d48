/*
 * Tests the flow-step lookup, which returns the previous and next enabled steps set up for a doc
 * code's Documents row. The constructor seeds four SALESORDER steps: QUOTE as a previous step,
 * INVOICE and DELIVERY as next steps, and OLD as a disabled next step. The AnyAsync guard seeds
 * only once, because xUnit builds a new instance for each test while the fixture is shared. The
 * constructor blocks on the async seed because a constructor cannot await.
 */
using System.Text.Json;
using App.Grpc.Protobuf.CustomSharedLib.v1;
using App.Grpc.Protobuf.CustomSharedLib.v1.DTO;
using CustomSharedLib.DocumentDictionaryInfo.Models;
using CustomSharedLib.DocumentsFlowStepInfo.Models;
using Host;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CustomSharedLib.Tests;

public class DocumentFlowStepTests : IClassFixture<HostFixture>
{
    private readonly HostFixture _host;
    private readonly int _documentId;

    public DocumentFlowStepTests(HostFixture host)
    {
        _host = host;
        _documentId = host.InScope(async sp =>
        {
            var context = sp.GetRequiredService<HostDbContext>();
            var document = await context.Set<Documents>().SingleAsync(d => d.DocCode == "SALESORDER");
            if (!await context.Set<DocumentsFlowSteps>().AnyAsync())
            {
                DocumentsFlowSteps Step(string code, bool next, bool enabled = true) => new()
                {
                    Id = Guid.NewGuid(), SourceDocumentId = document.Id, TargetModule = "sales", TargetDocCode = code,
                    TargetDocumentId = code + "-id", TargetDocDescription = code + " en", IsNextStep = next, IsEnabled = enabled
                };
                // IsNextStep false puts QUOTE among the previous steps, and OLD is disabled, so
                // only INVOICE and DELIVERY come back as next steps.
                context.AddRange(Step("QUOTE", false), Step("INVOICE", true), Step("DELIVERY", true), Step("OLD", true, false));
                await context.SaveChangesAsync();
            }
            return document.Id;
        }).GetAwaiter().GetResult();
    }

    [Fact]
    public async Task Previous_and_next_enabled_steps_of_a_doc_code_come_over_grpc()
    {
        var res = await _host.Grpc<DocumentFlowStep.DocumentFlowStepClient>().GetByDocCodeAsync(new GetDocumentFlowStepsByDocCodeRequest { DocCode = "SALESORDER" });
        Assert.Equal(200, res.Status);
        // CurrentDocumentId is the SALESORDER Documents row id captured while seeding.
        Assert.Equal(_documentId, res.Data.CurrentDocumentId);
        var prev = Assert.Single(res.Data.PrevSteps);
        // The seed sets no Arabic description, so DocDescriptionAr comes back as an empty string.
        Assert.Equal(("sales", "QUOTE", "QUOTE-id", "QUOTE en", ""), (prev.Module, prev.DocCode, prev.DocumentId, prev.DocDescription, prev.DocDescriptionAr));
        // Sorted because the order of next steps is not asserted.
        Assert.Equal(new[] { "DELIVERY", "INVOICE" }, res.Data.NextSteps.Select(s => s.DocCode).OrderBy(c => c));
    }

    [Fact]
    public async Task Steps_come_over_http_and_an_unknown_or_empty_doc_code_is_refused()
    {
        var http = await _host.Post<JsonElement>("GetDocumentFlowStepsByDocCode", new { docCode = "SALESORDER" }, HttpMethod.Get);
        Assert.Equal(2, http.GetProperty("nextSteps").GetArrayLength());
        Assert.Equal("QUOTE", http.GetProperty("prevSteps")[0].GetProperty("docCode").GetString());

        var unknown = await _host.Grpc<DocumentFlowStep.DocumentFlowStepClient>().GetByDocCodeAsync(new GetDocumentFlowStepsByDocCodeRequest { DocCode = "NOPE" });
        // An unknown doc code gives 404, while an empty one sent over HTTP gives 400.
        Assert.Equal(404, unknown.Status);
        var empty = await _host.CreateClient().SendAsync(new HttpRequestMessage(HttpMethod.Get, "/api/t1/x/GetDocumentFlowStepsByDocCode/v1")
            { Content = System.Net.Http.Json.JsonContent.Create(new { docCode = "" }) });
        Assert.Equal(400, (int)empty.StatusCode);
    }
}
