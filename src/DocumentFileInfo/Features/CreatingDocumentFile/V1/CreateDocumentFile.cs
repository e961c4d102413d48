/*
 * Handles the command that registers an uploaded file against a record of a document type. The
 * command record carries the file's metadata, and the validator rejects a blank code, name or URL
 * and an empty record id. The handler turns docCode into a Documents row and refuses a second file
 * with the same MD5 on the same record and document. It then lets the document file service check
 * that the record may be edited and refuses an Id that is already stored. Finally it adds a
 * DocumentsFiles entity carrying a created domain event and returns that entity mapped to
 * DocumentFileResult.
 */
using Ardalis.GuardClauses;
using BuildingBlocks.Core.CQRS;
using BuildingBlocks.Core.Event;
using BuildingBlocks.EFCore;
using BuildingBlocks.Exceptions;
using BuildingBlocks.Web;
using CustomSharedLib.DocumentDictionaryInfo.Models;
using CustomSharedLib.DocumentFileInfo.Models;
using FluentValidation;
using Mapster;
using MapsterMapper;
using MediatR;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;


namespace CustomSharedLib.DocumentFileInfo.Features.CreatingDocumentFile.V1;

public record CreateDocumentFile(
    string docCode,
    Guid recordId,
    string fileName,
    string fileUrl,
    string fileType,
    long? fileSizeKB,
    string? notes,
    string MD5
) : ICommand<DocumentFileResult>
{
    /// <summary>
    /// Defaults to a new Guid for each command instance unless an initializer sets it; the handler
    /// uses it as the new row's key.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
}

/// <summary>
/// Inherits the shape of DocumentFileResult, so the event carries the same fields the caller gets
/// back.
/// </summary>
public record DocumentFileCreatedDomainEvent : DocumentFileResult,IDomainEvent;


public class CreateDocumentFileValidator : AbstractValidator<CreateDocumentFile>
{
	public CreateDocumentFileValidator()
	{

	         // NotEmpty rejects null, empty and whitespace-only strings, and for recordId it
	         // rejects Guid.Empty; fileType, fileSizeKB, notes and MD5 have no rules here.
	         RuleFor(x => x.docCode).NotEmpty().WithMessage("{PropertyName} must not be null");
	         RuleFor(x => x.recordId).NotEmpty().WithMessage("{PropertyName} must not be null");
	         RuleFor(x => x.fileName).NotEmpty().WithMessage("{PropertyName} must not be null");
	         RuleFor(x => x.fileUrl).NotEmpty().WithMessage("{PropertyName} must not be null");
	         



	}
}


public class CreateDocumentFileHandler : ICommandHandler<CreateDocumentFile, DocumentFileResult>
{
    private readonly IDbContext _context;
    private readonly ILogger<CreateDocumentFileHandler> _logger;
    private readonly IMapper _mapper;
    private readonly IFileValidationService _fileValidationService;
    private readonly IDocumentFileService _documentFileService;

    public CreateDocumentFileHandler(IDbContext context, ILogger<CreateDocumentFileHandler> logger, IMapper mapper, IFileValidationService fileValidationService, IDocumentFileService documentFileService)
    {
        _context = context;
        _logger = logger;
        _mapper = mapper;
        _fileValidationService = fileValidationService;
        _documentFileService = documentFileService;
    }

    public async Task<DocumentFileResult> Handle(CreateDocumentFile request, CancellationToken cancellationToken)
    {
        _logger.LogInformation("CommandHandler {Command}, Request {Request}", nameof(CreateDocumentFile), request);
        Guard.Against.Null(request, nameof(request));

        // An unknown docCode fails with 400 before anything else is queried; the matched Documents
        // Id becomes the new row's DocumentId.
        var doc = await _context.Set<Documents>().Where(x => x.DocCode == request.docCode).FirstOrDefaultAsync(cancellationToken);
        int sourceDocId = 0;
        if (doc == null)
        {
            throw new ValidationException("This docCode is invalid", StatusCodes.Status400BadRequest);
        }

        sourceDocId = doc.Id;

        // The duplicate check runs only when an MD5 is given and matches on record, document and
        // hash together: the same file sent twice for record R under document D fails with 400 the
        // second time, while the same file for another record passes.
        if (!string.IsNullOrEmpty(request.MD5))
        {
            var duplicate = _context.Set<DocumentsFiles>()
                .Where(f => f.RecordId == request.recordId && f.DocumentId == sourceDocId && f.MD5 == request.MD5)
                .AsNoTracking()
                .FirstOrDefault();
            if (duplicate != null)
            {
                throw new ValidationException("Duplicated file with the same record", StatusCodes.Status400BadRequest);
            }
        }

        // This call comes after the lookups and before any insert, so an exception from the
        // service stops the command with nothing added.
        await _documentFileService.ValidateEditRecordFile(request.docCode, request.recordId);

        // Refuses an Id that is already stored, which can happen when the caller sets Id instead
        // of taking the generated default.
        if (await _context.Set<DocumentsFiles>().FindAsync(new object[] { request.Id }, cancellationToken) != null)
        {
            throw new ConflictException("RECORD ALREADY EXISTS " + request.Id);
        }

        // A null notes value is stored as an empty string; the entity is only added to the context
        // here, and this method does not save it.
        var newDocFile = (await _context.Set<DocumentsFiles>().AddAsync(new DocumentsFiles
        {
            Id = request.Id,
            DocCode = request.docCode,
            FileName = request.fileName,
            FileUrl = request.fileUrl,
            FileType = request.fileType,
            FileSizeKB = request.fileSizeKB,
            RecordId = request.recordId,
            DocumentId = sourceDocId,
            Notes = request.notes ?? "",
            MD5 = request.MD5,
        }, cancellationToken)).Entity;

        // The event is mapped from the tracked entity, so it carries the values just assigned.
        newDocFile.AddDomainEvent(_mapper.Map<DocumentFileCreatedDomainEvent>(newDocFile));

        return _mapper.Map<DocumentFileResult>(newDocFile);
    }


}
