/*
 * Defines two paged results that share CommonPageInfoResDto: one holds lookup items, the other
 * untyped filtered rows.
 */
using System.Collections.Generic;
using CustomSharedLib.Configurations;
using App.Grpc.Protobuf.Common.v1.DTO;

namespace CustomSharedLib.LookupConfigs;

public record GetPageCustomLookupResult(List<CommonLookupResDto> Items, CommonPageInfoResDto PageInfo);
public record GetPageCustomFilteredResult(List<object> Items, CommonPageInfoResDto PageInfo);
