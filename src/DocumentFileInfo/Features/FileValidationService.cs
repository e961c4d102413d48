/*
 * Copies file records from one document record to another, and checks whether that copy is
 * allowed. The generic overloads load the source approval record by id and require it to be
 * released. They then read each type's DocCode attribute and pass the codes to the string-based
 * MoveFiles, which looks up the target document and inserts new DocumentsFiles rows linked to it.
 * ValidateMoveFiles makes the same source checks but reports the outcome as a tuple instead of
 * throwing.
 */
using BuildingBlocks.EFCore;
using BuildingBlocks.Exceptions;
using CustomSharedLib.Configurations;
using CustomSharedLib.DocumentDictionaryInfo;
using CustomSharedLib.DocumentDictionaryInfo.Models;
using CustomSharedLib.DocumentFileInfo.Models;
using CustomSharedLib.OrdersHasApproval.Models;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using System.Reflection;

namespace CustomSharedLib.DocumentFileInfo.Features;
public record FileValidationService : IFileValidationService
{
    private readonly IDbContext _context;
    private readonly MapsterMapper.IMapper _mapper;
    private readonly IDocumentFileService _documentFileService;

    public FileValidationService(IDbContext context, MapsterMapper.IMapper mapper, IDocumentFileService documentFileService)
    {
        _context = context;
        _mapper = mapper;
        _documentFileService = documentFileService;
    }
    /// <summary>
    /// Passes the call unchanged to the injected document file service and adds no checks of its
    /// own.
    /// </summary>
    public async Task ValidateEditRecordFile(string DocCode, Guid RecordId)
    {
        await _documentFileService.ValidateEditRecordFile(DocCode, RecordId);
    }


    /// <summary>
    /// Copies rather than moves: each matching source row gets a new row with a fresh Id and the
    /// target code, record id and document id. FileUrl and MD5 are reused, and the source rows are
    /// left in place.
    /// </summary>
    public async Task MoveFiles(string SourceDocCode, Guid SourceRecordId, string TargetDocCode, Guid TargetRecordId)
    {
        var sourceFiles = await _context.Set<DocumentsFiles>().Where(f => f.DocCode == SourceDocCode && f.RecordId == SourceRecordId).ToListAsync();

        if (sourceFiles != null)
        {
            // Validate the target DocCode
            var targetDoc = await _context.Set<Documents>().Where(f => f.DocCode == TargetDocCode).FirstOrDefaultAsync();
            if (targetDoc == null)
                throw new ValidationException($"Invalid Document ({TargetDocCode})", StatusCodes.Status400BadRequest, null);
            foreach (var m in sourceFiles)
                await _context.Set<DocumentsFiles>().AddAsync(new DocumentsFiles
                {
                    Id = Guid.NewGuid(),
                    DocCode = TargetDocCode,
                    RecordId = TargetRecordId,
                    FileName = m.FileName,
                    FileSizeKB = m.FileSizeKB,
                    FileType = m.FileType,
                    FileUrl = m.FileUrl,
                    MD5 = m.MD5,
                    DocumentId = targetDoc.Id
                });

            // A single SaveChangesAsync stores all the added rows together.
            await _context.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Returns (false, false, message, 0) when the record is missing and (false, true, message, 0)
    /// when it is unreleased. Otherwise it returns (true, true, null, file count), with the count
    /// in the last element.
    /// </summary>
    public async Task<(bool MoveAction, bool allowToMoveWithoutChieldFile, string sourceFileName, int approvalStatus)> ValidateMoveFiles<TSource>(Guid SourceRecordId)
        where TSource : HasApproval
    {
        var rcrd = await _context.Set<TSource>().FirstOrDefaultAsync(f => f.Id == SourceRecordId);
        if (rcrd == null)
            return (false, false, "Invalid Source record", 0);
        // A null IsReleased counts as not released.
        if (!rcrd.IsReleased.GetValueOrDefault())
            return (false, true, "Source record is not released", 0);

        // Counts by RecordId alone, across every DocCode.
        var filesCount = await _context.Set<DocumentsFiles>().Where(f => f.RecordId == SourceRecordId).CountAsync();


        return (true, true, null, filesCount);
    }

    public async Task MoveFiles<TSource, TTarget>(Guid SourceRecordId, Guid TargetRecordId)
        where TSource : HasApproval
        where TTarget : HasApproval
    {
        var rcrd = await _context.Set<TSource>().FirstOrDefaultAsync(f => f.Id == SourceRecordId);
        if (rcrd == null)
            throw new ValidationException("Invalid Source record", StatusCodes.Status400BadRequest, null);
        if (!rcrd.IsReleased.GetValueOrDefault())
            throw new ValidationException("Source record is not released", StatusCodes.Status400BadRequest, null);

        // A type without a DocCode attribute gets an empty code, which is passed to the string
        // overload as is.
        var sourceDocCode = typeof(TSource).GetCustomAttributes<DocCodeAttribute>().Any()
                                ? typeof(TSource).GetCustomAttribute<DocCodeAttribute>().Name
                                : "";
        var targetDocCode = typeof(TTarget).GetCustomAttributes<DocCodeAttribute>().Any()
                                ? typeof(TTarget).GetCustomAttribute<DocCodeAttribute>().Name
                                : "";

        await MoveFiles(sourceDocCode, SourceRecordId, targetDocCode, TargetRecordId);
    }

}
