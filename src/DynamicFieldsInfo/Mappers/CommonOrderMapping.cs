using Mapster;

namespace DynamicFieldsInfo.Mappers;

public partial class CommonOrderMapping : IRegister
{
    public void Register(TypeAdapterConfig config)
    {
    }
}
