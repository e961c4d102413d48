/*
 * Configures Mapster for the document-print types. It turns on flexible name matching for all
 * mappings, applies a shared custom mapping setup, and builds the create command and the print
 * response through their constructors.
 */
using App.Grpc.Protobuf.CustomSharedLib.v1.DTO;
using BuildingBlocks.ServiceContracts.MapperExtensions;
using CustomSharedLib.DocumentPrintInfo.Features.CreatingDocumentPrint.V1;
using CustomSharedLib.Configurations;
using CustomSharedLib.DocumentPrintInfo.Models;
using Mapster;

namespace CustomSharedLib.DocumentPrintInfo.Features;

public class DocumentFileMapping : IRegister
{
    #region methods

    public void Register(TypeAdapterConfig config)
    {
        // Flexible matching pairs members across naming styles, so PascalCase and camelCase names
        // still map.
        config.Default.NameMatchingStrategy(NameMatchingStrategy.Flexible);
        config
            .AddCustomMapping(false, 3);

        // MapToConstructor has Mapster fill the target's constructor parameters instead of setting
        // its properties afterward.
        config.NewConfig<CreateDocumentPrintRequest, CreateDocumentPrint>()
            .MapToConstructor(true);

        config.NewConfig<DocumentPrintResult, DocumentPrintResponse>()
            .MapToConstructor(true);
    }

    #endregion
}

public record DocumentPrintResult : DocumentsPrints, IHasDocCode<DocumentsPrints>;
