/*
 * Declares a route-kind enum for lookups and a query helper that pages entities from gRPC page
 * requests. The GetAsync overloads differ in three ways: whether they take a filter expression,
 * whether they project to a TResult with a parameterless constructor, and whether the aggregate id
 * type is fixed to Guid. GetCountAsync counts with an optional filter.
 */
using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.Core.Model;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace CustomSharedLib.Configurations;


/// <summary>
/// Unknown is the first member, so it is the enum's default value.
/// </summary>
public enum CustomLookupRouteType
{
    Unknown,
    Add,
    Edit,
    Get
}

public interface ICustomCommonQueryHelper
{
    Task<CustomCommonQueryPageResult<TResult>> GetAsync<TEntity, TResult>(CommonGetPageReqDto grpcReq, bool IsLookup, List<string>? Ids, Expression<Func<TEntity, bool>> filter, CancellationToken cancellationToken = default) where TEntity : Aggregate<Guid> where TResult : class, new();

    Task<CustomCommonQueryPageResult<TEntity>> GetAsync<TEntity>(CommonGetPageReqDto grpcReq, bool IsLookup, List<string>? Ids, Expression<Func<TEntity, bool>> filter, CancellationToken cancellationToken = default) where TEntity : Aggregate<Guid>;

    Task<long> GetCountAsync<TEntity, TId>(CommonGetPageReqDto grpcReq, bool IsLookup, List<string>? Ids, Expression<Func<TEntity, bool>>? filter = null, CancellationToken cancellationToken = default) where TEntity : Aggregate<TId>;

    Task<CustomCommonQueryPageResult<TResult>> GetAsync<TEntity, TResult, TId>(CommonGetPageReqDto grpcReq, bool IsLookup, List<string>? Ids, CancellationToken cancellationToken = default) where TEntity : Aggregate<TId> where TResult : class, new();

    Task<CustomCommonQueryPageResult<TEntity>> GetAsyncV2<TEntity, TId>(CommonGetPageReqDto grpcReq, bool IsLookup, List<string>? Ids,
        CancellationToken cancellationToken = default) where TEntity : Aggregate<TId>;
}
