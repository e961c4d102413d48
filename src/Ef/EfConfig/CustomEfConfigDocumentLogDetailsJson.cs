/*
 * Maps DocumentLogLineDetailsJson using only the inherited CustomBaseEfConfig setup, adding
 * nothing of its own.
 */
using CustomSharedLib.DocumentLogInfo.Models;
using CustomSharedLib.Extensions;

namespace CustomSharedLib.Ef.EfConfig;

public class CustomEfConfigDocumentLogDetailsJson : CustomBaseEfConfig<DocumentLogLineDetailsJson>
{
}
