/*
 * Handles the command that removes one stored document file by its Id. The validator rejects
 * Guid.Empty. The handler loads the row by primary key and fails if it is missing, then asks the
 * document file service whether the owning record may still be edited. It attaches a deleted
 * domain event, marks the entity for removal and returns the removed row mapped to
 * DocumentFileResult.
 */
using Ardalis.GuardClauses;
using BuildingBlocks.Core.CQRS;
using BuildingBlocks.Core.Event;
using BuildingBlocks.EFCore;
using BuildingBlocks.Exceptions;
using BuildingBlocks.Web;
using CustomSharedLib.DocumentFileInfo.Models;
using FluentValidation;
using Mapster;
using MapsterMapper;
using MediatR;
using Microsoft.AspNetCore.Mvc;
using System;


namespace CustomSharedLib.DocumentFileInfo.Features.DeletingDocumentFile.V1;

public record DeleteDocumentFile(Guid Id) : ICommand<DocumentFileResult>;


public record DocumentFileDeletedDomainEvent : DocumentFileResult,IDomainEvent;


public class DeleteDocumentFileValidator : AbstractValidator<DeleteDocumentFile>
{
	public DeleteDocumentFileValidator()
	{

		// NotEmpty on a Guid rejects only Guid.Empty.
		RuleFor(x => x.Id).NotEmpty().WithMessage("{PropertyName} must not be null");
		



	}
}


public class DeleteDocumentFileHandler : ICommandHandler<DeleteDocumentFile, DocumentFileResult>
{
    private readonly IDbContext _context;
    private readonly ILogger<DeleteDocumentFileHandler> _logger;
    private readonly IMapper _mapper;
    private readonly IFileValidationService _fileValidationService;
    private readonly IDocumentFileService _documentFileService;

    public DeleteDocumentFileHandler(IDbContext context, ILogger<DeleteDocumentFileHandler> logger, IMapper mapper, IFileValidationService fileValidationService, IDocumentFileService documentFileService)
    {
        _context = context;
        _logger = logger;
        _mapper = mapper;
        _fileValidationService = fileValidationService;
        _documentFileService = documentFileService;
    }

    public async Task<DocumentFileResult> Handle(DeleteDocumentFile request, CancellationToken cancellationToken)
    {
        _logger.LogInformation("CommandHandler {Command}, Request {Request}", nameof(DeleteDocumentFile), request);
        Guard.Against.Null(request, nameof(request));

        // FindAsync looks up by primary key, so a row already tracked by the context is returned
        // without a query.
        var exist = await _context.Set<DocumentsFiles>().FindAsync(new object[] { request.Id }, cancellationToken);
        if (exist == null)
        {
            throw new ServiceDomainException($"Not Found Record with id({request.Id}) !");
        }
        // Uses the stored DocCode and RecordId, because the command carries only the Id.
        await _documentFileService.ValidateEditRecordFile(exist.DocCode, exist.RecordId);

        // The event is mapped before Remove, so it holds the row's values; the returned result is
        // mapped from the same instance after it is marked for deletion.
        exist.AddDomainEvent(_mapper.Map<DocumentFileDeletedDomainEvent>(exist));
        _context.Set<DocumentsFiles>().Remove(exist);
        return _mapper.Map<DocumentFileResult>(exist);
    }
}
