/*
 * Validator for the document-list query; its constructor registers no rules, so every request
 * passes validation.
 */
using DynamicFieldsInfo.DocumentsInfo.Features.GettingAllDocuments.V1;
using FluentValidation;

namespace DynamicFieldsInfo.DocumentsInfo.Features.GettingAllDocuments.V1;

public class GetAllDocumentsValidator : AbstractValidator<GetAllDocuments>
{
	public GetAllDocumentsValidator()
	{
	}
}
