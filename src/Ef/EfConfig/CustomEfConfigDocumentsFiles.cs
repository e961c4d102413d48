/*
 * Maps DocumentsFiles using only the inherited CustomBaseEfConfig setup, adding nothing of its
 * own.
 */
using CustomSharedLib.DocumentFileInfo.Models;
using CustomSharedLib.Extensions;

namespace CustomSharedLib.Ef.EfConfig;

public class CustomEfConfigDocumentsFiles : CustomBaseEfConfig<DocumentsFiles>
{
}
