/*
 * Maps DocumentsStateHistory using only the inherited CustomBaseEfConfig setup, adding nothing of
 * its own.
 */
using CustomSharedLib.DocumentsStateHistoryInfo.Models;
using CustomSharedLib.Extensions;

namespace CustomSharedLib.Ef.EfConfig;

public class CustomEfConfigDocumentsStateHistory : CustomBaseEfConfig<DocumentsStateHistory>
{
}
