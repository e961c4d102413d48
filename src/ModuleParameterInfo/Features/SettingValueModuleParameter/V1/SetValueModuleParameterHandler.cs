/*
 * Applies new values to one or more module parameters and checks each value against the
 * parameter's declared data type. The endpoint validates the command and sends it through the
 * mediator to the handler. For each item, the handler finds the parameter by Guid or ParamId,
 * copies the tracked entity, sets and checks the new value on the copy, then writes the copy back
 * onto the tracked entity. Items whose parameter cannot change are skipped, and the result is the
 * last edited parameter.
 */
using CustomSharedLib.Extensions;
using BuildingBlocks.Core.CQRS;

namespace CustomSharedLib.ModuleParameterInfo.Features.SettingValueModuleParameter.V1;

public class SetValueModuleParameterHandler(IDbContext context, ILogger<SetValueModuleParameterHandler> logger, IMapper mapper
    , IModuleParameterValidation validations
    , IModuleParameterService moduleParameterService
    ) : ICommandHandler<SetValueModuleParameter, ModuleParameterResult>
{
    private readonly IDbContext _context = context;
    private readonly ILogger<SetValueModuleParameterHandler> _logger = logger;
    private readonly IMapper _mapper = mapper;
    private readonly IModuleParameterValidation _validations = validations;
    private readonly IModuleParameterService _moduleParameterService = moduleParameterService;
    
    public async Task<ModuleParameterResult> Handle(SetValueModuleParameter request, CancellationToken cancellationToken)
    {
        _logger.LogInformation("CommandHandler {Command}, Request {Request}"
             , nameof(SetValueModuleParameter), request);
        Guard.Against.Null(request, nameof(request));

        // An empty Items list is refused outright rather than answered with an empty result.
        if (!request.Items.Any())
            throw new ValidationException( $"There is no Parameters to edit" );

        // res ends as the last item actually changed, or stays null when no item had CanChange
        // set.
        ModuleParameters res = null!;
        foreach (var item in request.Items)
        {
            Guid Id = Guid.Empty;
            // A text that is not a Guid leaves Id empty, and the lookup then falls back to
            // ParamId.
            Guid.TryParse(item.Id, out Id);

            

            // The row is loaded with tracking, because the entry of this same instance is updated
            // further down.
            var exists = await _context.Set<ModuleParameters>()
                .Where( x => Id == Guid.Empty ? x.ParamId == item.Id  : x.Id == Id)
                .FirstOrDefaultAsync();

            // A missing item stops the whole loop, and values already copied onto earlier tracked
            // entities are not undone here.
            if(exists == null)
                throw new NotFoundException( $"RECORD NOT FOUND " + item.Id);


            // Parameters with CanChange false are passed over silently, with no error.
            if (exists.CanChange)
            {
                // with { } makes a shallow copy of the record, so the new value is set and checked
                // on revision while exists keeps the stored one.
                var revision = exists with { };

                // Null or empty input clears the value without any type check.
                if ((string.IsNullOrEmpty(item.TheValue)))
                    revision.TheValue = null;
                else
                    switch (exists.Datatype)
                    {
                        case "Bool":
                            // Any text that bool.TryParse accepts, such as "True" or "false",
                            // passes, and the string is stored as sent, not normalised.
                            if (!bool.TryParse(item.TheValue, out bool boolValue))
                                throw new ValidationException( $"The Value of Parameter ({exists.ParamText}) is invalid format  ");

                            revision.TheValue = item.TheValue;

                            break;

                        case "Integer":
                            // "42" passes, but "12.5" or a number beyond the Int32 range fails.
                            if (!int.TryParse(item.TheValue, out int intValue))
                                throw new ValidationException( $"The Value of Parameter ({exists.ParamText}) is invalid format  " );
                            revision.TheValue = item.TheValue;

                            break;

                        case "Date":
                        case "DateTime":
                            // Date and DateTime share one check, and DateTime.TryParse with no
                            // culture argument follows the current culture, so the same text may
                            // pass or fail depending on server settings.
                            if (!DateTime.TryParse(item.TheValue, out DateTime d1))
                                throw new ValidationException( $"The Value of Parameter ({exists.ParamText}) is invalid format  " );
                            revision.TheValue = item.TheValue;

                            break;

                        case "Numeric":
                        // Double parsing accepts decimals, so "12.5" passes here where the Integer
                        // case rejects it.
                        if (!Double.TryParse(item.TheValue, out double d2))
                            throw new ValidationException( $"The Value of Parameter ({exists.ParamText}) is invalid format  ");
                        revision.TheValue = item.TheValue;
                        
                        break;

                        case "URL":
                            // Only absolute URIs pass, so a value with a scheme such as https is
                            // accepted and a bare relative path is not.
                            if (!Uri.TryCreate(item.TheValue, UriKind.Absolute, out Uri d3))
                                throw new ValidationException( $"The Value of Field ({exists.ParamText}) is invalid format  ");
                            revision.TheValue = item.TheValue;
                        
                        break;
                        
                        case "Email":
                            if (!item.TheValue.IsValidEmail())
                                throw new ValidationException( $"The Value of Field ({exists.ParamText}) is invalid format  ");
                            revision.TheValue = item.TheValue;
                     
                        break;

                        case "Currency":
                        if (!item.TheValue.IsValidCurrency())
                                throw new ValidationException( $"The Value of Field ({exists.ParamText}) is invalid format  ");
                            revision.TheValue = item.TheValue;
                        
                        break;

                        case "DropdownList":
                        case "CheckboxList":
                        case "RadioButtonList":
                            // With an option source document type, the stored parameter is mapped,
                            // given the new value and passed to the service with true, and a null
                            // return means the value is invalid.
                            if(exists.OptionSourceDocType != null)
                            {
                                if(_moduleParameterService
                                        .GetParamOptionFromSourceDocType(_mapper.Map<ModuleParameterResult>(exists) with { TheValue = item.TheValue }, true
                                        ) == null)
                                    throw new ValidationException( $"The Value of Parameter ({exists.ParamText}) is invalid  " );


                            } else {

                                //Validation Options
                                List<ModuleParameterOptions> options = _context.Set<ModuleParameterOptions>()
                                    .Where(f => f.ModuleParameterId == exists.Id )
                                    .ToList();
                                
                                // Only a null LookupSource triggers this error, so an empty
                                // LookupSource with no options falls through to the key checks,
                                // which then fail because no key exists.
                                if(!options.Any() && exists.LookupSource == null)
                                    throw new ValidationException( $"Parameter ({exists.ParamText}) must has Options " );

                                else if (!string.IsNullOrEmpty(exists.LookupSource))
                                {
                                    // A lookup source accepts the value without checking it
                                    // against options.
                                    revision.TheValue = item.TheValue;
                                }
                                else if(exists.Datatype == "CheckboxList")
                                {
                               
                                    // Keys are separated by ';', and "a;b" passes only when both
                                    // "a" and "b" are option keys.
                                    var values = item.TheValue.Split(';');
                                    // A trailing separator adds an empty key, so "a;" splits into
                                    // "a" and "" and fails unless some option has an empty key.
                                    if(values.Any(v => !options.Any(f => f.Key == v)))
                                        throw new ValidationException( $"The Value of Field ({exists.ParamText}) is not in list Options  " );
                               
                                } else if(!options.Where(f => f.Key == item.TheValue).Any() )
                                    throw new ValidationException( $"The Value of Field ({exists.ParamText}) is not in list Options  " );

                            }

                            // Every list branch that did not throw reaches this line, so the new
                            // value is set even where a branch already set it.
                            revision.TheValue = item.TheValue;
                        break;
                        default:
                            // Data types not named above store the value unchecked.
                            revision.TheValue = item.TheValue;
                        break;
                                        
                    }
                

                
                // SetValues copies matching property values from revision onto the tracked entry
                // of exists, and this handler makes no SaveChanges call.
                _context.Set<ModuleParameters>().Entry(exists).CurrentValues.SetValues(revision);                                             
                
                res = revision;

            }
                
            
        }

        // If items were given but none could change, an empty ModuleParameterResult is returned
        // instead of an error.
        if(res != null)
            return _mapper.Map<ModuleParameterResult>(res);
        else
            return new ModuleParameterResult();
        
        
    }
}
    

    [Route("api/{__tenant__}/x/SetValueModuleParameter/v1")]
    [ModuleApiController("x")]
    public class SetValueModuleParameterEndpoint(ILogger<SetValueModuleParameterEndpoint> logger) : ServiceControllerBase(logger)
    {

        
     
        /// <summary>
        /// This PUT action returns 400 with a ValidationProblemDetails on a validation failure;
        /// otherwise the mediator hands the command to SetValueModuleParameterHandler.
        /// </summary>
        [HttpPut]
        public async Task<IResult> Post(string __tenant__, [FromBody] SetValueModuleParameter request,
        CancellationToken cancellationToken)
        {
        

            var result = await HttpContext.RequestServices
                            .GetRequiredService<IValidator<SetValueModuleParameter>>()
                            .ValidateAsync(request, cancellationToken);
            
            if (!result.IsValid)
            {

                _logger.LogWarning("ValidResult Faild {Endpoint}, {ValidResult}",
                    HttpContext.Request.Path, result);
                result.AddToModelState(ModelState);
                return Results.BadRequest(new ValidationProblemDetails(ModelState));
            }

            return Results.Json(await Mediator.Send(request, cancellationToken));


        }
    }
