using BuildingBlocks.Core.Model;

namespace CustomSharedLib.Configurations
{
    /// <summary>
    /// Base aggregate model
    /// </summary>
    public abstract record CustomParentModel : Aggregate<Guid>
    {
    }
}
