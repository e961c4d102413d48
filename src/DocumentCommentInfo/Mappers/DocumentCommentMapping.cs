/*
 * Registers Mapster settings: flexible name matching as the default, a shared custom mapping, and
 * a constructor-based map from comment results to responses.
 */
using App.Grpc.Protobuf.Customsharedlib.v1.DTO;
using BuildingBlocks.ServiceContracts.MapperExtensions;
using CustomSharedLib.DocumentCommentInfo.Features;
using Mapster;

namespace DocumentCommentInfo.Mappers;

public class DocumentCommentMapping : IRegister
{
    public void Register(TypeAdapterConfig config)
    {
        config.Default.NameMatchingStrategy(NameMatchingStrategy.Flexible);
        
        config.AddCustomMapping(false, 3);
        
        // The response is created through its constructor instead of by setting properties after
        // creation.
        config.NewConfig<DocumentCommentResult, DocumentCommentResponse>()
            .MapToConstructor(true);
    }
}
