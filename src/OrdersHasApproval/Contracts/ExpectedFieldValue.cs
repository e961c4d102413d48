/*
 * Enumerates the conditions a field value can be expected to meet, from None through anyNumber.
 */
using System.ComponentModel.DataAnnotations;
using CustomSharedLib.Configurations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

namespace CustomSharedLib.OrdersHasApproval.Contracts;
public enum ExpectedFieldValue
{
    None,
    Empty,
    NotEmpty,
    GreaterThanZero,
    anyNumber,
}
