/*
 * Registers the Mapster configuration for the dynamic-field service. gRPC request types map to
 * commands and queries, entities map to result records, and results map to gRPC responses. The
 * default settings get flexible name matching first, so members that differ only in casing or
 * naming style still line up. Each pair then builds its destination through a constructor, so
 * records with positional parameters are created from the source's matching values.
 */
using App.Grpc.Protobuf.CustomSharedLib.v1.DTO;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldInfo.Contracts;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldInfo.Features;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldInfo.Features.AddingDynamicField.V1;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldInfo.Features.GettingDocumentDynamicFieldWithValues.V1;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldInfo.Features.SettingRecordDynamicFieldValues.V1;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldInfo.Features.UpdatingDynamicField.V1;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldCategoryInfo.Features;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldCategoryInfo.Features.AddingDynamicFieldCategory.V1;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldCategoryInfo.Features.UpdatingDynamicFieldCategory.V1;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldCategoryInfo.Models;
using CustomSharedLib.DynamicFieldInfo.Models;
using DynamicFieldsInfo.DataTypesInfo.Features.GettingAllDataTypes.V1;
using DynamicFieldsInfo.DocumentsInfo.Features.GettingAllDocuments.V1;
using DynamicFieldsInfo.DynamicFieldInfo.Features.AddingDynamicField.V1;
using Mapster;

using static BuildingBlocks.ServiceContracts.MapperExtensions.MapperExtensions;

namespace DynamicFieldsInfo.Mappers;

public class DynamicFieldsMapping : IRegister
{
	public void Register(TypeAdapterConfig config)
	{
		// 忽略大小写
		config.Default.NameMatchingStrategy( NameMatchingStrategy.Flexible );
		
		// The shared custom mappings from the building-blocks mapper extensions are added on top
		// of the defaults set just above.
		config.AddCustomMapping( false, 3 );

		#region 动态字段信息
		// 编辑字段选项
		config.NewConfig<EditDynamicFieldOptionsRequest, EditDynamicFieldOptions>()
		  .MapToConstructor( true );

		// 动态字段信息
		config.NewConfig<CreateDynamicFieldRequest, AddDynamicField>()
		  .MapToConstructor( true );

		// The add handler maps its new DynamicFields entity through this pair to produce the
		// DynamicFieldResult it returns.
		config.NewConfig<DynamicFields, DynamicFieldResult>()
		  .MapToConstructor( true );

		// 动态字段 -> 动态字段响应
		config.NewConfig<DynamicFieldResult, DynamicFieldResponse>()
		  .MapToConstructor( true );

		// 动态字段选项
		config.NewConfig<DynamicFieldOptionResult, DynamicFieldOptionsResponse>()
		  .MapToConstructor( true );

		// An update request becomes the update command through its constructor, the same way a
		// create request becomes AddDynamicField.
		config.NewConfig<UpdateDynamicFieldRequest, UpdateDynamicField>()
		  .MapToConstructor( true );
		#endregion

		#region 动态字段分类
		// 动态字段分类
		config.NewConfig<DynamicFieldCategories, DynamicFieldCategoryResult>()
		  .MapToConstructor( true );
		// Category creation follows the same request-to-command path as field creation.
		config.NewConfig<CreateDynamicFieldCategoryRequest, AddDynamicFieldCategory>()
		  .MapToConstructor( true );
		// Category results go out to gRPC callers through this response mapping.
		config.NewConfig<DynamicFieldCategoryResult, DynamicFieldCategoryResponse>()
		  .MapToConstructor( true );

		config.NewConfig<UpdateDynamicFieldCategoryRequest, UpdateDynamicFieldCategory>()
		  .MapToConstructor( true );
		#endregion

		#region 文档头
		// 文档头 -> 动态字段文档响应
		config.NewConfig<DocumentResult, DynamicFieldDocumentResponse>()
		  .MapToConstructor( true );
		#endregion

		#region 数据类型
		// 数据类型 -> 动态字段数据类型
		config.NewConfig<DataTypeResult, DatatypeResponse>()
		  .MapToConstructor( true );
		#endregion 数据类型

		#region 记录字段值
		// 设置动态字段值
		config.NewConfig<SetDynamicFieldValueRequest, SetRecordDynamicFieldValues>()
		  .MapToConstructor( true );

		// Editing a single field value maps to its own EditFieldValue type, separate from the
		// set-values command above.
		config.NewConfig<EditDynamicFieldValueRequest, EditFieldValue>()
		  .MapToConstructor( true );

		// 获取动态字段及其值请求
		config.NewConfig<DocumentDynamicFieldWithValuesRequest, GetDocumentDynamicFieldWithValues>()
		  .MapToConstructor( true );

		// 带值 -> 带值响应
		config.NewConfig<DynamicFieldWithValueResult, DynamicFieldWithValueResponse>()
		  .MapToConstructor( true );
		#endregion
	}
}
