/*
 * Registers mapper rules that turn document log contract results, and stored log records with
 * their detail children, into the gRPC reply DTOs, so both sources produce one reply shape.
 */
namespace CustomSharedLib.DocumentLogInfo.Features;

using BuildingBlocks.ServiceContracts.MapperExtensions;

using App.Grpc.Protobuf.CustomSharedLib.v1.DTO;

public class DocumentLogMapping : IRegister
{
    public void Register(TypeAdapterConfig config)
    {
        // Flexible name matching pairs members whose names differ only in casing style, so members
        // not renamed below still map by name.
        config.Default.NameMatchingStrategy(NameMatchingStrategy.Flexible);
        config.AddCustomMapping(flexibleMap: false, depth: 3);

        // Log Property
        config.NewConfig<CustomSharedLib.DocumentLogInfo.Contract.LogPropertyResult, DocumentRecordLogPropertyResDto>()
            .MapToConstructor(true);

        config.NewConfig<CustomSharedLib.DocumentLogInfo.Contract.DocumentLogRecordResult, DocumentRecordLogResponse>()
            .MapToConstructor(true);      

        // A log read by the page and by-id queries, in the same reply shape as GetRecordLogs.
        config.NewConfig<DocumentLogDetailsResult, DocumentRecordLogPropertyResDto>()
            .Map(d => d.OldVal, s => s.PrevValue)
            .Map(d => d.NewVal, s => s.NewValue);
        // LogType becomes its enum name through ToString, and each DocumentLogDetails entry maps
        // through the detail rule above.
        config.NewConfig<DocumentLogResult, DocumentRecordLogResponse>()
            .Map(d => d.UserId, s => s.CreatedBy)
            .Map(d => d.ActionTime, s => s.CreatedAt)
            .Map(d => d.ActionType, s => s.LogType.ToString())
            .Map(d => d.LogHeader, s => s.LogDescription)
            .Map(d => d.LogProps, s => s.DocumentLogDetails)
            .Map(d => d.Discription, s => s.Notes);
     
    }
}
