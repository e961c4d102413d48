/*
 * Maps DocumentLogLineDetails using only the inherited CustomBaseEfConfig setup, adding nothing of
 * its own.
 */
using CustomSharedLib.DocumentLogInfo.Models;
using CustomSharedLib.Extensions;

namespace CustomSharedLib.Ef.EfConfig;

public class CustomEfConfigDocumentLogLineDetails : CustomBaseEfConfig<DocumentLogLineDetails>
{
}
