/*
 * Decides whether a validation warning has already been acknowledged. CanIgnoreWarning builds the
 * warning payload and looks for a stored acknowledgement that matches the transaction ids, module
 * name and value after trimming and lowercasing. A match returns true. Otherwise it throws a
 * WarningException carrying the message and the payload as JSON, so callers get either true or an
 * exception.
 */
using BuildingBlocks.Exceptions;
using CustomSharedLib.WarningIgnoreInfo.Models;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;

namespace CustomSharedLib.WarningIgnoreInfo.Contracts;

public class WarningIgnoreService : IWarningIgnoreService
{
    private readonly IDbContext _context;
    private readonly ILogger<WarningIgnoreService> _logger;
    private readonly IMapper _mapper;
    public WarningIgnoreService(IDbContext context,
        ILogger<WarningIgnoreService> logger, IMapper mapper)
    {
        _context = context;
        _logger = logger;
        _mapper = mapper;
    }


    public WarningIgnoreResult BuildWarning(string modelName, string[] transactionId, string validateValue)
    {
        // Ids are joined with commas in the order given, so the same ids in another order will not
        // match a stored record.
        var transactionIdString = string.Join(",", transactionId);
        return new WarningIgnoreResult
        {
            TransactionId = transactionIdString,
            ModelName = modelName,
            TheValue = validateValue
        };
    }

    public bool CanIgnoreWarning(string modelName, string[] transactionId, string validateValue, string exMessage)
    {
        // The module name replaces the caller's modelName, so both the payload and the lookup use
        // it.
        modelName = CustomSharedLibExtensions.ModuleName;
        var data = BuildWarning(modelName, transactionId, validateValue);
        if (data == null)
        {
            throw new  InternalServerException("Could not build Warning !!");
        }
        var res = _context.Set<WarningIgnores>().Where(f=>
                f.TransactionId.Trim().ToLower().Equals(data.TransactionId.Trim().ToLower())
                && f.ModelName.Trim().ToLower().Equals(modelName.Trim().ToLower())
                && f.TheValue.Trim().ToLower().Equals(validateValue.Trim().ToLower()))
            .OrderByDescending(f=>f.CreatedAt).FirstOrDefault();

        if (res != null)
        {
            return true;
        }
        var jsonWarningResult=JsonConvert.SerializeObject(data);
        throw new BuildingBlocks.Exceptions.WarningException(message:exMessage)
        {
            Errors = new Dictionary<string, string[]>
            {
                { "Message", new[] { exMessage } },
                { "WarningBody", new[] { jsonWarningResult } }
            }
        };
    }
    
}
