/*
 * Maps DocumentsFlowSteps using only the inherited CustomBaseEfConfig setup, adding nothing of its
 * own.
 */
using CustomSharedLib.DocumentsFlowStepInfo.Models;
using CustomSharedLib.Extensions;

namespace CustomSharedLib.Ef.EfConfig;

public class CustomEfConfigDocumentsFlowSteps : CustomBaseEfConfig<DocumentsFlowSteps>
{
}
