/*
 * Handles the add-dynamic-field command. It resolves the target document by a positive id, or else
 * by code, and writes the found id back onto the request. It then delegates creation to the shared
 * dynamic-field service, raises a created domain event on the new entity and maps the entity to
 * the result. When the id is positive the code is ignored in the lookup. The validator here has no
 * rules, so these checks happen only in the handler.
 */
using Ardalis.GuardClauses;
using BuildingBlocks.Core.CQRS;
using BuildingBlocks.EFCore;
using CustomSharedLib.DocumentDictionaryInfo.Models;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldInfo.Contracts;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldInfo.Features;
using CustomSharedLib.DynamicFieldInfo.Models;
using DynamicFieldsInfo.DynamicFieldInfo.Features.AddingDynamicField.V1;
using FluentValidation;
using Mapster;
using MapsterMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace DynamicFieldsInfo.DynamicFieldInfo.Features.AddingDynamicField.V1;

public class AddDynamicFieldValidator : AbstractValidator<AddDynamicField>
{
	public AddDynamicFieldValidator()
	{
	}
}

public class AddDynamicFieldHandler(
	IDbContext context,
	ILogger<AddDynamicFieldHandler> logger,
	IMapper mapper,
	ISharedLibDynamicFieldService dynamicField
	) : ICommandHandler<AddDynamicField, DynamicFieldResult>
{
	private readonly IDbContext _context        = context;
	private readonly ILogger     _logger        = logger;
	private readonly IMapper     _mapper        = mapper;
	private readonly ISharedLibDynamicFieldService _dynamicField = dynamicField;

	public async Task<DynamicFieldResult> Handle( AddDynamicField request, CancellationToken cancellationToken )
	{
		_logger.LogInformation( "CommandHandler {Command}, Request {Request}", "AddDynamicField", request );
		Guard.Against.Null( request, nameof( request ) );

		// 验证参数
		string docCode = string.IsNullOrEmpty( request.DocCode ) ? "" : request.DocCode;
		int    docId   = request.DocumentId;

		// At least one lookup key is required: a positive id or a non-empty code.
		if ( string.IsNullOrEmpty( docCode ) && docId <= 0 )
		{
			throw new ValidationException( "Undefined Document" );
		}

		// 查询文档
		Documents? document = await _context.Set<Documents>()
									 .Where( f => docId > 0 ? f.Id == docId : f.DocCode == docCode )
									 .FirstOrDefaultAsync();
		// 验证
		if ( document is null )
		{
			// The message shows the request's raw code, which may be empty when the lookup was by
			// id.
			throw new ValidationException( $"Undefined DocCode ({request.DocCode})" );
		}
		// 文档ID
		request.DocumentId = document.Id;
		// 调用方法
		DynamicFields field = await _dynamicField.AddDynamicField(request,cancellationToken);

		// The event is built from the entity the service returned, so it carries the field's
		// stored values before it is attached.
		var createdEvent = _mapper.Map<DynamicFieldCreatedDomainEvent>( field );
		field.AddDomainEvent( createdEvent );

		return _mapper.Map<DynamicFieldResult>( field );
	}
}
