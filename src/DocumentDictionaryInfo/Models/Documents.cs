/*
 * Entity that describes one registered document type, stored in tblDocuments with an index on
 * DocCode. It holds the type's codes, names, table and descriptions, its feature flags, and
 * collections of related state history, comments, files, prints, sent history and flow steps. The
 * reflection-based constructors build the descriptive values from a CLR type's attributes. They
 * fall back to the type's own name where an attribute is absent.
 */
namespace CustomSharedLib.DocumentDictionaryInfo.Models;

using System;
using System.Collections.Generic;
using System.Reflection;
using BuildingBlocks.Core.Model;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using CustomSharedLib.DocumentFileInfo.Models;
using global::CustomSharedLib.DocumentsFlowStepInfo.Models;
using global::CustomSharedLib.Configurations;
using global::CustomSharedLib.DocumentsCommentInfo.Models;
using CustomSharedLib.DocumentsStateHistoryInfo.Models;
using CustomSharedLib.DocumentPrintInfo.Models;
using CustomSharedLib.DocumentsSentInfo.Models;

[Index(nameof(DocCode))]

[Table("tblDocuments")]
public record Documents :
	Aggregate<int>
{
	/// <summary>
	/// Only this constructor fills the six navigation collections with empty HashSets, so related
	/// rows can be added at once; the two reflection constructors do not chain to it and leave them
	/// null.
	/// </summary>
	public Documents()
	{
		DocumentsStates = new HashSet<DocumentsStateHistory>();
		DocumentsFiles = new HashSet<DocumentsFiles>();
		DocumentsPrints = new HashSet<DocumentsPrints>();
		DocumentsComments = new HashSet<DocumentsComments>();
		DocumentsFlowSteps_Source = new HashSet<DocumentsFlowSteps>();
		DocumentsSent = new HashSet<DocumentsSentHistory>();
	}
	public Documents(Type entityType, string controllerName = "", bool? isEnabled = true, bool? hasApproved = false, bool? hasRecurring = false, bool? AllowDynamicFields = false, bool? AllowAttachments = true, bool? AllowComments = true, string docCode2 = "", string docSeries = "")
	{
		// DocCodeAttribute.Name wins when present; otherwise the bare type name is used, so a
		// class Invoice with no attribute gets DocCode "Invoice".
		DocCode = entityType.GetCustomAttribute<DocCodeAttribute>()?.Name ?? entityType.Name;
		DocName = entityType.Name;
		TableName = entityType.GetCustomAttribute<TableAttribute>()?.Name ?? entityType.Name;
		// Unlike Description_ar below, the English description has no fallback and stays null when
		// DocDescriptionAttribute is missing.
		Description = entityType.GetCustomAttribute<DocDescriptionAttribute>()?.Desc_en;
		ControllerName = controllerName;
		IsEnabled = isEnabled;
		HasApprovalMatrix = hasApproved;
		CanRecurring = hasRecurring;

		Description_ar = entityType.GetCustomAttribute<DocDescriptionAttribute>()?.Desc_ar ?? entityType.Name;
		this.AllowDynamicFields = AllowDynamicFields;
		this.AllowComments = AllowComments;
		this.AllowAttachments = AllowAttachments;
		this.DocCode2 = docCode2;
		// DocumentSeries is set only by this constructor; the other two leave it null.
		this.DocumentSeries = docSeries;
	}
	/// <summary>
	/// Takes the code explicitly instead of reading DocCodeAttribute, always enables the document,
	/// reuses the code as both descriptions and leaves ControllerName empty.
	/// </summary>
	public Documents(Type entityType, string DocCode, bool? hasApproved = false, bool? hasRecurring = false, bool? AllowDynamicFields = false, bool? AllowAttachments = true, bool? AllowComments = true, string docCode2 = "")
	{
		this.DocCode = DocCode;
		DocName = entityType.Name;
		TableName = entityType.GetCustomAttribute<TableAttribute>()?.Name ?? entityType.Name;
		Description = DocCode;
		ControllerName = "";
		IsEnabled = true;
		HasApprovalMatrix = hasApproved;
		CanRecurring = hasRecurring;

		Description_ar = DocCode;
		this.AllowDynamicFields = AllowDynamicFields;
		this.AllowComments = AllowComments;
		this.AllowAttachments = AllowAttachments;
		this.DocCode2 = docCode2;
	}


	[Required]
	[MaxLength(255)]
	public string DocCode { get; set; } 
	[Required]
	[MaxLength(255)]
	public string DocName { get; set; } 
	[Required]
	[MaxLength(255)]
	public string TableName { get; set; }
	[MaxLength(255)]
	public string? Description { get; set; }
	[MaxLength(255)]
	public string? Description_ar { get; set; }
	[MaxLength(255)]
	public string? ControllerName { get; set; }
	/// <summary>
	/// These initializers run before every constructor body, so they are what the parameterless
	/// constructor keeps. AllowAttachments and AllowComments start false here, while the reflection
	/// constructors default those parameters to true.
	/// </summary>
	public bool? IsEnabled { get; set; } = true;
	public bool? HasApprovalMatrix { get; set; } = false;
	public bool? CanRecurring { get; set; } = false;
	public bool? AllowDynamicFields { get; set; }  = false;
	public bool? AllowAttachments { get; set; } = false;
	public bool? AllowComments { get; set; } = false;

	[MaxLength(255)]
	public string? DocCode2 { get; set; } = "";
	/// <summary>
	/// The series is capped at 128 characters, whereas the other strings allow 255.
	/// </summary>
	[MaxLength(128)]
	public string? DocumentSeries { get; set; }




	/// <summary>
	/// Declared nullable because instances built by the reflection constructors start with these
	/// collections unset.
	/// </summary>
	public ICollection<DocumentsStateHistory>? DocumentsStates { get; set; }
	public ICollection<DocumentsComments>? DocumentsComments { get; set; }
	public ICollection<DocumentsFiles>? DocumentsFiles { get; set; }
	public ICollection<DocumentsPrints>? DocumentsPrints { get; set; }
	public ICollection<DocumentsSentHistory>? DocumentsSent { get; set; }
	public ICollection<DocumentsFlowSteps>? DocumentsFlowSteps_Source { get; set; }




}
