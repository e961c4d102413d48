using Ardalis.GuardClauses;
using Microsoft.AspNetCore.Http;
using CustomSharedLib.ModuleParameterInfo.Enums;


namespace CustomSharedLib.WarningIgnoreInfo.Contracts;

/// <summary>
/// BuildWarning and CanIgnoreWarning take the same model, transaction ids and value, so one warning
/// can be matched later. CanIgnoreWarning also takes the exception message.
/// </summary>
public interface IWarningIgnoreService
{
    /// <summary>
    /// build a warning object to return to the client
    /// </summary>
    /// <param name="modelName">Model Name</param>
    /// <param name="transactionId">Transaction Id</param>
    /// <param name="validateValue">Validate Value</param>
    /// <returns></returns>
    WarningIgnoreResult BuildWarning(string modelName, string[] transactionId, string validateValue);
    /// <summary>
    /// check if the warning can be ignored
    /// </summary>
    /// <param name="modelName">Model Name</param>
    /// <param name="transactionId">Transaction Id</param>
    /// <param name="validateValue">Validate Value</param>
    /// <param name="exMessage">Exception Message</param>
    /// <returns></returns>
    bool CanIgnoreWarning(string modelName, string[] transactionId, string validateValue, string exMessage);
}
