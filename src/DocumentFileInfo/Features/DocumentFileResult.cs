using CustomSharedLib.Configurations;
using CustomSharedLib.DocumentFileInfo.Models;

namespace CustomSharedLib.DocumentFileInfo.Features;

/// <summary>
///     DocumentFileResult
///     A base record that defines the properties for a Document file result.
/// </summary>
public record DocumentFileResult : DocumentsFiles, IHasDocCode<DocumentsFiles>;
