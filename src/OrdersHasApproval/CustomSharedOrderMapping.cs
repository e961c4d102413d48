/*
 * Sets Mapster's default configuration to match source and destination member names flexibly
 * across naming styles.
 */
using CustomSharedLib.OrdersHasApproval.Models;

namespace CustomSharedLib.OrdersHasApproval;
public class CustomSharedOrderMapping : IRegister
{
    public void Register(TypeAdapterConfig config)
    {
        config.Default
            .NameMatchingStrategy(NameMatchingStrategy.Flexible);
    }
}
