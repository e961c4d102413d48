/*
 * Configures Mapster, when scanned as an IRegister, for the conversions between the gRPC
 * document-file messages and the create command and result types.
 */
using BuildingBlocks.ServiceContracts.MapperExtensions;
using Mapster;

namespace CustomSharedLib.DocumentFileInfo.Features;

public class DocumentFileMapping : IRegister
{
    public void Register(TypeAdapterConfig config)
    {
        // Flexible matching lets members whose names differ only in casing style, such as
        // PascalCase and camelCase, still map.
        config.Default.NameMatchingStrategy(NameMatchingStrategy.Flexible);

        config.AddCustomMapping(primitivesOnly: false, ignoreLevel: 3);

        config.NewConfig<App.Grpc.Protobuf.Customsharedlib.v1.DTO.CreateDocumentFileRequest,
                CreatingDocumentFile.V1.CreateDocumentFile>()
            .MapToConstructor(true);

        config.NewConfig<DocumentFileResult, App.Grpc.Protobuf.Customsharedlib.v1.DTO.DocumentFileResponse>()
            .MapToConstructor(true);
    }
}
