/*
 * Describes a query for every comment under a document code, with an optional record id, id list
 * and search text. It also defines the result list and a validator that only requires the document
 * code.
 */
using System.ComponentModel.DataAnnotations;
using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.Core.CQRS;
using BuildingBlocks.EFCore;
using BuildingBlocks.ServiceContracts.EfHelpers;
using BuildingBlocks.ServiceContracts.ModuleContract;
using BuildingBlocks.Web;
using CustomSharedLib.DocumentCommentInfo.Features;
using FluentValidation;
using Mapster;
using MapsterMapper;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using CustomSharedLib.DocumentsCommentInfo.Models;

namespace CustomSharedLib.DocumentCommentInfo.Features.GettingAllDocumentComments.V1;

public record GetAllDocumentComments(
    string docCode,
    Guid? recordId,
    List<string> Ids,
    string search = ""
) : IQuery<GetAllDocumentCommentsResult>
{
    /// <summary>
    /// This is set apart from the positional parameters, so it stays null unless a caller assigns
    /// it.
    /// </summary>
    public CommonGetAllReqDto? grpcReq { get; set; }
}

public record GetAllDocumentCommentsResult(
   List<DocumentCommentResult> Items);

public class GetAllDocumentCommentsValidator : AbstractValidator<GetAllDocumentComments>
{
    public GetAllDocumentCommentsValidator()
    {
        // NotNull lets an empty docCode through; only a null value fails.
        RuleFor(x => x.docCode).NotNull().WithMessage("{PropertyName} is required!");
    }
}
