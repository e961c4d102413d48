using System.Net;
using Microsoft.AspNetCore.Http;

namespace BuildingBlocks.Exceptions;

/// <summary>
/// Reported with HTTP 428 Precondition Required. The numeric code is optional.
/// </summary>
public class WarningException : CustomException
{
    /// <summary>
    /// To treat warnings as exceptions
    /// </summary>
    public WarningException(string message , int? code = null) : base(message
        , HttpStatusCode.PreconditionRequired, code)
    {
    }
}
