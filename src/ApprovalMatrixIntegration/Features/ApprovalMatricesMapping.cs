/*
 * Registers Mapster rules: members match by flexible naming by default, and ApprovalModels maps to
 * ApprovalMatrixResult through a constructor.
 */
using BuildingBlocks.ServiceContracts.MapperExtensions;
using CustomSharedLib.ApprovalMatrixIntegration.Models;
using CustomSharedLib.ApprovalMatrixIntegration.Features;
using Mapster;

namespace CustomSharedLib.ApprovalMatrixIntegration.Features
{
    public class ApprovalMatricesMapping : IRegister
    {
        public void Register(TypeAdapterConfig config)
        { 
            // Flexible matching pairs members whose names differ only in casing style, such as
            // OrderNo and orderNo.
            config.Default.NameMatchingStrategy(NameMatchingStrategy.Flexible);
            config.AddCustomMapping(false, 3);
            config.NewConfig<ApprovalModels, ApprovalMatrixResult>()
                .MapToConstructor(true);
        }
    }
}
