/*
 * Result of the document-list query: a list of rows, each holding a document's id, code and name.
 */
namespace DynamicFieldsInfo.DocumentsInfo.Features.GettingAllDocuments.V1;

public record GetAllDocumentsResult( List<DocumentResult> Items );

//文档明细
public record DocumentResult
{
	public int    Id      { get; set; }
	public string DocCode { get; set; } = default!;
	public string DocName { get; set; } = default!;
}
