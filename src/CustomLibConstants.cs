/*
 * String constants naming modules, lookup documents and relative lookup paths. Several of the
 * paths end in a version segment such as v1, v1.2 or v2.
 */
namespace CustomSharedLib;

public static class CustomLibConstants
{
    public const string ModuleName = "x";
    public const string SharedDataModule = "SharedData";
    /// <summary>
    /// AddApprovalMatrixHandler uses this as the module of every approval-model row it creates.
    /// </summary>
    public const string PurchaseModule = "Purchase";
    public const string SalesModule = "Sales";
    public const string WarehouseModule = "Warehouse";
    public const string ManufacturingModule = "Manufacturing";


}

/// <summary>
/// Lookup document names are plural except ValuationMethod.
/// </summary>
public static class CustomLibLookupDocsConstants
{
    // Shared Data
    public const string Item = "Items";
    public const string Supplier = "Suppliers";
    public const string Customer = "Customers";
    public const string Vat = "Vats";

    public const string Currency = "Currencies";
    public const string Warehouse = "Warehouses";
    public const string Unit = "Units";
    public const string ItemGroup = "ItemGroups";
    public const string ItemBatch = "ItemBatches";
    public const string ValuationMethod = "ValuationMethod";
    public const string SupplierPriceList = "SupplierPriceLists";
    /// <summary>
    /// Path constants are relative, with no leading slash.
    /// </summary>
    public const string WarehousesLookupPath = "LordezoWarehouse/WarehouseInfos/v2";
    public const string VatsLookupPath = "LordezoSharedData/Vats/v1.2";
    public const string PrintTemplatesLookupPath = "InvoiceBuilder/InvoiceBuilderTemplates/v1/page";
    public const string UnitsLookupPath = "LordezoWarehouse/Unit/v1";
    public const string ItemGroupsLookupPath = "LordezoWarehouse/ItemGroups/v1";
    public const string PaymentTermsLookupPath = "LordezoSharedData/PaymentTerms/v1.2";
    public const string DeliveryTermsLookupPath = "LordezoSharedData/DeliveryTerms/v1.2";
}
