using Mapster;

namespace DynamicFieldsInfo.Mappers;

public partial class CommonOrderMapping : IRegister
{
}
