/*
 * Declares a command that requests a state change on a common order and yields a
 * CommonOrderResDtoMessage, plus a validator for that command with no rules of its own.
 */
using App.Grpc.Protobuf.CustomSharedLib.v1.DTO;
using Ardalis.GuardClauses;
using BuildingBlocks.Core.CQRS;
using BuildingBlocks.Core.Event;
using CustomSharedLib.Enums;
using CustomSharedLib.OrdersHasApproval;
using FluentValidation;
using MediatR;
using System.ComponentModel.DataAnnotations;
using CommonOrderResDtoMessage = App.Grpc.Protobuf.CustomSharedLib.v1.DTO.CommonOrderResDtoMessage;

namespace CustomSharedLib.CommonOrder.Features.ChangingStateCommonOrder.V1;

/// <summary>
/// TOrder and TOrderItem appear only in the constraints, not in any parameter, so they tie each
/// command to a header and line type pair.
/// </summary>
public record ChangStateCommonOrder<TOrder, TOrderItem>(EnumOrderMovementTypes orderType, CommonChangeOrderStateRequest CommonReq, Dictionary<string, string> SpecificFields, PartyGetCodeFromEvent PartyGetCodeFromEvent)
    : ICommand<CommonOrderResDtoMessage>
    where TOrder : OrderWithAmountHeaderBase
    where TOrderItem : OrderLineWithAmountBase;
/// <summary>
/// With no rules added, this validator reports every command as valid.
/// </summary>
public class ChangeStateCommonOrderValidator<TOrder, TOrderItem>
    : AbstractValidator<ChangStateCommonOrder<TOrder, TOrderItem>>
    where TOrder : OrderWithAmountHeaderBase
    where TOrderItem : OrderLineWithAmountBase
{ }
