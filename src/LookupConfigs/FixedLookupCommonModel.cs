/*
 * Names a fixed set of lookups, each a FixedCommonModel that pairs the module holding the data
 * with the lookup model's name within that module, so callers share one instance rather than
 * repeating the two strings.
 */
namespace CustomSharedLib.LookupConfigs
{
    /// <summary>
    /// No instance here sets LookupFilter, so it stays null. The fields are readonly but the
    /// properties have setters, so a change made through one field is seen by every user of it.
    /// </summary>
    public static class FixedLookupCommonModel
    {
        public static readonly FixedCommonModel Vats = new FixedCommonModel
        {
            SourceModule = "SharedData",
            LookupModel = "Vats"
        };

        public static readonly FixedCommonModel Items = new FixedCommonModel
        {
            SourceModule = "Warehouse",
            LookupModel = "Items"
        };

        public static readonly FixedCommonModel Suppliers = new FixedCommonModel
        {
            SourceModule = "Purchase",
            LookupModel = "Suppliers"
        };
        public static readonly FixedCommonModel Customers = new FixedCommonModel
        {
            SourceModule = "Sales",
            LookupModel = "Customers"
        };
        public static readonly FixedCommonModel Currencies = new FixedCommonModel
        {
            SourceModule = "SharedData",
            LookupModel = "Currencies"
        };

        public static readonly FixedCommonModel Warehouses = new FixedCommonModel
        {
            SourceModule = "Warehouse",
            LookupModel = "Warehouses"
        };
        public static readonly FixedCommonModel Units = new FixedCommonModel
        {
            SourceModule = "Warehouse",
            LookupModel = "Units"
        };
    }

    /// <summary>
    /// A plain settable holder; nothing here checks that the values are set.
    /// </summary>
    public class FixedCommonModel
    {
        public string SourceModule { get; set; }
        public string LookupModel { get; set; }
        public string LookupFilter { get; set; }
    }
}
