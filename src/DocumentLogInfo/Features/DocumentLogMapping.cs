namespace CustomSharedLib.DocumentLogInfo.Features;

using BuildingBlocks.ServiceContracts.MapperExtensions;

using App.Grpc.Protobuf.CustomSharedLib.v1.DTO;

public class DocumentLogMapping : IRegister
{
    public void Register(TypeAdapterConfig config)
    {
        // Flexible matching pairs members whose names differ only in casing style.
        config.Default.NameMatchingStrategy(NameMatchingStrategy.Flexible);
        config.AddCustomMapping(flexibleMap: false, depth: 3);

        // Log Property
        config.NewConfig<CustomSharedLib.DocumentLogInfo.Contract.LogPropertyResult, DocumentRecordLogPropertyResDto>()
            .MapToConstructor(true);

        // Builds the reply through its constructor, matching constructor parameters to source
        // members.
        config.NewConfig<CustomSharedLib.DocumentLogInfo.Contract.DocumentLogRecordResult, DocumentRecordLogResponse>()
            .MapToConstructor(true);      
     
    }
}
