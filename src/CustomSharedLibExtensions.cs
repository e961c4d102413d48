/*
 * Registers the shared library's services and gRPC endpoints in a host, and provides helpers for
 * parsing GUIDs, comparing strings, reading attribute-marked properties and building paging
 * requests. AddCustomSharedLib runs during service setup and stores the module name in a static
 * property shared by every reader of ModuleName. UseCustomSharedLib then maps the gRPC servers on
 * the built app. Among the reflection helpers, GetDeclaredProperties picks the scalar properties,
 * and the value and specific-field methods filter those by their CommonOrderField and
 * CustomModelField attributes.
 */
using App.Grpc.Protobuf.Common.v1.DTO;
using Ardalis.GuardClauses;
using BuildingBlocks.Core;
using BuildingBlocks.EFCore;
using BuildingBlocks.Exceptions.Exceptions;
using CustomSharedLib.ApprovalMatrixIntegration;
using CustomSharedLib.CommonOrder;
using CustomSharedLib.CommonOrder.Features;
using CustomSharedLib.Configurations;
using CustomSharedLib.DocumentFileInfo.Features;
using CustomSharedLib.DocumentLogInfo.Contract;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldCategoryInfo.Contracts;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldInfo.Contracts;
using CustomSharedLib.DynamicFieldsInfo.GrpcServices;
using CustomSharedLib.Enums;
using CustomSharedLib.GrpcServices;
using CustomSharedLib.GrpcServices.V1;
using CustomSharedLib.Infrastructure.ConnectionPooling;
using CustomSharedLib.Interceptors;
using CustomSharedLib.LookupConfigs;
using CustomSharedLib.ModuleParameterInfo.Contracts;
using CustomSharedLib.ModuleParameterInfo.Features;
using CustomSharedLib.OrdersHasApproval.Contracts;
using CustomSharedLib.OrdersHasApproval.Dtos;
using CustomSharedLib.WarningIgnoreInfo.Contracts;
using Google.Protobuf;
using Google.Protobuf.Collections;
using MapsterMapper;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using FluentValidation;
using BuildingBlocks.Exceptions;

namespace CustomSharedLib
{
    public static class CustomSharedLibExtensions
    {
        /// <summary>
        /// Process-wide static set by AddCustomSharedLib; calling that method again with another
        /// name overwrites the earlier value.
        /// </summary>
        public static string ModuleName { get; set; }
        public static IServiceCollection AddCustomSharedLib(this IServiceCollection services, string moduleName)
        {
            ModuleName = moduleName;
            services.AddKeyedScoped<IEventMapper, CustomLibEventMapper>("CustomLib");
            services.AddScoped<ISharedLibDynamicFieldCategoryService, SharedLibDynamicFieldCategoryService>();
            services.AddScoped<ISharedLibDynamicFieldService, SharedLibDynamicFieldService>();

            services.AddScoped<IModuleParameterValidation, ModuleParameterValidation>();
            services.AddScoped<IModuleParameterService, ModuleParameterService>();
            // TryAddScoped keeps any validator the host registered before this call, while the
            // plain AddScoped calls around it add a further registration.
            services.TryAddScoped<IModuleSettingsValidator, ModuleSettingsValidator>();

            services.AddScoped<IFileValidationService, FileValidationService>();
            services.AddScoped<IWarningIgnoreService, WarningIgnoreService>();
            services.AddScoped<IOrdersHasApprovalService, OrdersHasApprovalService>();
            services.AddScoped<ISaveDocumentLogs, SaveDocumentLogs>();
            services.AddScoped<ICustomOrderValidation, OderValidation>();
            services.AddScoped<ICommonOrder, CommonOrderHandling>();
            services.AddScoped<IDocumentLogQueries, DocumentLogQueries>();
            // The host's MediatR scan also registers the stored-procedure log page handler
            // (SqlFacade/GetPageDocumentLogs.cs), so the pieces it takes must resolve.
            services.AddScoped<IDocumentLogManager, DocumentLogManager>();
            services.AddScoped<ApiClientExtension.DataBase.SQLServer.ExecuteCommand.GetDataBaseService>();
            services.AddScoped<DocumentLogInfo.Mappers.DocumentLogMansper>();
            services.AddScoped<ICommonOrderSpecificFields, CommonOrderSpecificFields>();
            // Open generic registration: resolving ICommonOrderGrpcServerHandling<A, B> builds
            // CommonOrderGrpcServerBase<A, B> with the same type arguments.
            services.AddScoped(typeof(ICommonOrderGrpcServerHandling<,>), typeof(CommonOrderGrpcServerBase<,>));

            services.AddScoped<ICustomCommonQueryHelper, CustomCommonQueryHelper>();
            services.AddScoped<IApprovalMatrixHelper, ApprovalMatrixHelper>();

            services.AddGrpc(options =>
            {
                // The interceptor is added to the global gRPC options, so it applies to the
                // servers mapped in UseCustomSharedLib and to any other gRPC service the host
                // maps.
                options.Interceptors.Add<CustomLoggingInterceptor>();
            });

            // Builds DocumentFileService over CustomSharedDbContext by reflection, so the type
            // needs a public constructor taking (context, mapper). A missing context throws, while
            // a missing IMapper is passed as null because GetService returns null.
            services.AddTransient(typeof(IDocumentFileService), serviceProvider =>
            {
                var context = serviceProvider.GetRequiredService<CustomSharedDbContext>();
                var mapper = serviceProvider.GetService<IMapper>();
                var genericType = typeof(DocumentFileService<CustomSharedDbContext>);
                return Activator.CreateInstance(genericType, new object[] { context, mapper });
            });

            // Same reflective pattern as above: the resolved IDbContext and the optional mapper go
            // to the CustomEntityLookup<DbContext> constructor, in that order.
            services.AddTransient(typeof(ICustomEntityLookup), serviceProvider =>
            {
                var context = serviceProvider.GetRequiredService<IDbContext>();
                var mapper = serviceProvider.GetService<IMapper>();
                var genericType = typeof(CustomEntityLookup<DbContext>);
                return Activator.CreateInstance(genericType, new object[] { context, mapper });
            });
            return services;
        }

        /// <summary>
        /// The builder argument is ignored; this overload only forwards to the one above.
        /// </summary>
        public static IServiceCollection AddCustomSharedLib(this IServiceCollection services, string moduleName, WebApplicationBuilder builder)
        {
            services.AddCustomSharedLib(moduleName);
            return services;
        }

        private static IServiceCollection AddInterceptors(this IServiceCollection services,
            WebApplicationBuilder builder)
        {
            return services;
        }

        /// <summary>
        /// Call on the built app after AddCustomSharedLib has registered the gRPC services;
        /// connection pool monitoring is added only when the flag is true.
        /// </summary>
        public static WebApplication UseCustomSharedLib(this WebApplication app, bool UseConnectionPoolMonitoring = false)
        {
            app.MapGrpcService<GrpcDynamicFieldDocumentServer>();
            app.MapGrpcService<GrpcSharedDatatypeServer>();
            app.MapGrpcService<GrpcDynamicFieldCategoryServer>();
            app.MapGrpcService<GrpcDynamicFieldServer>();
            app.MapGrpcService<GrpcModuleParameterServer>();

            app.MapGrpcService<GrpcDocumentCommentServer>();
            app.MapGrpcService<GrpcDocumentFileServer>();
            app.MapGrpcService<GrpcDocumentPrintServer>();
            app.MapGrpcService<GrpcDocumentFlowStepsServer>();
            app.MapGrpcService<GrpcWarningIgnoreServer>();
            app.MapGrpcService<GrpcCustomLookupServer>();
            app.MapGrpcService<GrpcDictionaryDocumentServer>();
            app.MapGrpcService<GrpcCommonOrderServer>();

            app.MapGrpcService<DocumentLogsServer>();
            app.MapGrpcService<GrpcApprovalMatrixDefinitionServer>();

            if (UseConnectionPoolMonitoring)
                app.UseConnectionPoolMonitoring();

            return app;
        }

        /// <summary>
        /// Prefers the price unit id and falls back to the quantity unit id when the price id is
        /// empty or unparsable. For example, ("", validQty) and ("abc", validQty) both return
        /// validQty, and Guid.Empty comes back when neither parses.
        /// </summary>
        public static Guid GetValidGuid(string priceUnitId, string quantityUnitId)
        {

            if (string.IsNullOrEmpty(priceUnitId))
            {
                if (!Guid.TryParse(quantityUnitId, out Guid quantityUnitIdValid))
                    return Guid.Empty;
                return quantityUnitIdValid;
            }
            else
            {
                if (!Guid.TryParse(priceUnitId, out Guid priceUnitIdValid))
                {
                    if (!Guid.TryParse(quantityUnitId, out Guid quantityUnitIdValid))
                        return Guid.Empty;
                    return quantityUnitIdValid;
                }
                else
                    return priceUnitIdValid;

            }
        }

        /// <summary>
        /// Returns null, not Guid.Empty, for null, whitespace or unparsable text.
        /// </summary>
        public static Guid? ToGuidOrNull(this string Value)
        {
            Guid parsedGuid;
            if (!string.IsNullOrWhiteSpace(Value) && Guid.TryParse(Value, out parsedGuid))
                return parsedGuid;

            return null;
        }

        /// <summary>
        /// Null is treated as "", and only space characters are removed, not tabs. So "Sales Order"
        /// equals "salesorder", null equals "  ", and the case check uses the invariant culture.
        /// </summary>
        public static bool Equals2(this string value, string val2)
        {
            return (value ?? "").Replace(" ", "").Equals((val2 ?? "").Replace(" ", ""), StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Includes public and non-public instance properties. Collection-typed properties such as
        /// lists and byte[] are dropped, but string is kept even though it implements IEnumerable.
        /// </summary>
        public static System.Reflection.PropertyInfo[] GetDeclaredProperties(this System.Type type)
        {
            return type.GetProperties(
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                .Where(p => !typeof(IEnumerable).IsAssignableFrom(p.PropertyType) || p.PropertyType == typeof(string))
                .ToArray();
        }
        /// <summary>
        /// Reflects over the static type TEntity, not the runtime type of the instance, and returns
        /// each chosen property's name mapped to its ToString text, with "" for null values.
        /// </summary>
        public static Dictionary<string, string> GetDeclaredPropertiesValues<TEntity>(this TEntity type)
            where TEntity : class
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            List<PropertyInfo> propertyInfos = GetDeclaredProperties(typeof(TEntity)).ToList();

            if (propertyInfos.Count > 0)
            {
                foreach (PropertyInfo prop in propertyInfos)
                {
                    var commonOrderField = prop.GetCustomAttribute<CommonOrderFieldAttribute>();
                    var customOrderField = prop.GetCustomAttribute<CustomModelFieldAttribute>();

                    // A property with ReturnInResponse set is always included. Otherwise it needs
                    // a CustomModelField attribute with IsSpecificField true and a Visible value
                    // that isn't "false" (case and spaces ignored); a null Visible counts as
                    // visible.
                    if (commonOrderField == null || !commonOrderField.ReturnInResponse)
                    {
                        if (customOrderField == null || customOrderField.IsSpecificField == false)
                            continue;
                        if ((customOrderField.Visible ?? "").Equals2("false"))
                            continue;
                    }

                    var colValue = prop.GetValue(type);

                    result.Add(prop.Name, colValue != null ? colValue.ToString() : "");
                }
            }
            return result;
        }

        /// <summary>
        /// Builds field descriptors from the scalar properties of TEntity, skipping properties that
        /// carry neither attribute.
        /// </summary>
        public static List<OrderSpecificFieldDto> GetDeclaredSpecificFields<TEntity>(this TEntity type)
           where TEntity : class
        {
            List<OrderSpecificFieldDto> result = new List<OrderSpecificFieldDto>();
            var propertyInfos = GetDeclaredProperties(typeof(TEntity));
            if (propertyInfos.Length > 0)
            {
                foreach (PropertyInfo prop in propertyInfos)
                {
                    var commonOrderField = prop.GetCustomAttribute<CommonOrderFieldAttribute>();
                    var customOrderField = prop.GetCustomAttribute<CustomModelFieldAttribute>();

                    // The CommonOrderField attribute wins only when it allows editing or marks the
                    // field required. A common attribute with both flags false falls through to
                    // the CustomModelField check, which leaves required and editable null.
                    if (commonOrderField != null && (commonOrderField.CanEdit || commonOrderField.IsRequired))
                        result.Add(new OrderSpecificFieldDto(prop.Name, commonOrderField.Datatype.ToString(), commonOrderField.IsRequired, commonOrderField.CanEdit, null, null, commonOrderField.SourceDocCode, customOrderField));

                    else if (customOrderField != null && customOrderField.IsSpecificField)
                        result.Add(new OrderSpecificFieldDto(prop.Name, customOrderField.Datatype.ToString(), null, null, null, null, customOrderField.SourceDocCode, customOrderField));
                }
            }
            return result;
        }

        /// <summary>
        /// GetCustomAttribute throws AmbiguousMatchException if a property carries more than one
        /// TAttribute, so this applies only to single-use attributes.
        /// </summary>
        public static PropertyInfo[] GetDeclaredPropertiesByAttribute<TAttribute>(this System.Type type)
            where TAttribute : Attribute
        {
            return type.GetProperties(
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                .Where(p => p.GetCustomAttribute<TAttribute>() != null)
                .ToArray();
        }

        /// <summary>
        /// Returns each matching property paired with its attribute instance; the attribute is
        /// looked up twice per property, once to filter and once to select.
        /// </summary>
        public static List<(PropertyInfo prop, TAttribute attr)> GetDeclaredPropertiesWithAttribute<TAttribute>(this System.Type type)
    where TAttribute : Attribute
        {
            return type.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                .Where(p => p.GetCustomAttribute<TAttribute>() != null)
                .Select(f => (f, f.GetCustomAttribute<TAttribute>())).ToList();
        }

        /// <summary>
        /// Every "Id" substring is removed wherever it appears, and then a space is put between a
        /// lowercase letter and the uppercase letter after it. For example, "PriceUnitId" gives
        /// "Price Unit", or "price Unit" when startWithSmallLetter is set, and "Identity" gives
        /// "entity".
        /// </summary>
        public static string getFieldLable(this string input, bool startWithSmallLetter = false)
        {
            input = input.Replace("Id", "");
            string result = Regex.Replace(input, "([a-z])([A-Z])", "$1 $2");

            if (startWithSmallLetter)
            {
                result = Regex.Replace(result, "^[A-Z]", match => match.Value.ToLower());
            }
            return result;
        }

        /// <summary>
        /// The condition has the form "Property=Value", with a public instance property name that
        /// must match case-sensitively. An empty condition passes, and a condition without "="
        /// passes only if it is "true". An unknown property or a null value fails. For example,
        /// "Status=Open" matches a Status of "open", and in "A=b=c" only "b" is compared.
        /// </summary>
        public static bool isValidFieldCond<TEntity>(this TEntity record, string cond)
            where TEntity : class
        {
            if (string.IsNullOrWhiteSpace(cond))
                return true;

            var condArr = cond.Split("=");
            if (condArr.Length >= 2)
            {
                PropertyInfo prop = typeof(TEntity).GetProperty(condArr[0]);

                if (prop != null)
                {
                    var val = prop.GetValue(record);
                    return val != null && val.ToString().Equals2(condArr[1]);
                }

            }
            else if (condArr.Length == 1)
                return condArr[0].Equals2("true");

            return false;
        }

        /// <summary>
        /// Left-pads with zeros up to noLen characters, and numbers already that long or longer are
        /// returned unchanged. For example, (42, 5) gives "00042" and (123456, 5) gives "123456".
        /// </summary>
        public static string generateNoStr(long no, int noLen)
        {
            var noStr = "";

            if (no.ToString().Length < noLen)
            {
                for (int i = 0; i < noLen - no.ToString().Length; i++)
                {
                    noStr += "0";
                }
            }

            noStr += no;

            return noStr;
        }

        /// <summary>
        /// Computes (val1 - val2) / val1 * 100, with null val2 read as 0. A null or zero val1
        /// returns 0 instead of dividing. For example, 200 and 150 give 25, and 200 with null gives
        /// 100.
        /// </summary>
        public static double getPercent(this double? val1, double? val2)
        {
            val1 = val1 ?? 0;
            return val1 == 0 ? 0 : (((val1 ?? 0) - (val2 ?? 0)) / (val1 ?? 1)) * 100;

        }

        /// <summary>
        /// Copies filters, FiltersV3, orders, context and search into a page request, and sets
        /// PageIndex and PageSize to -1 rather than a real page. FiltersV3 is assigned by
        /// reference, not copied entry by entry.
        /// </summary>
        public static CommonGetPageReqDto GetCommonPageReq(this CommonGetAllReqDto allReq)
        {
            CommonGetPageReqDto req = new CommonGetPageReqDto();
            if (allReq.Filters.Any())
                foreach (var item in allReq.Filters)
                {
                    req.Filters.TryAdd(item.Key, item.Value);
                }
            req.FiltersV3 = allReq.FiltersV3;
            if (allReq.Orders.Any())
                foreach (var item in allReq.Orders)
                {
                    req.Orders.TryAdd(item.Key, item.Value);
                }
            if (allReq.Context.Any())
                foreach (var item in allReq.Context)
                {
                    req.Context.TryAdd(item.Key, item.Value);
                }
            req.PageIndex = -1;
            req.PageSize = -1;
            req.Search = allReq.Search;
            return req;
        }

        /// <summary>
        /// Only the context entries are carried over; the paging fields are set to -1 as in the
        /// overload above.
        /// </summary>
        public static CommonGetPageReqDto GetCommonPageReq(this CommonActionByIdsReqDto allReq)
        {
            CommonGetPageReqDto req = new CommonGetPageReqDto();
            req.PageIndex = -1;
            req.PageSize = -1;
            if (allReq.Context.Any())
                foreach (var item in allReq.Context)
                {
                    req.Context.TryAdd(item.Key, item.Value);
                }
            return req;
        }
    }
}
