/*
 * Describes, per order type, which operations are allowed and which order fields are required, as
 * a record of boolean switches with defaults. EffectedFieldAttribute tags a switch with the field
 * paths it affects: either plain names or FieldSenario entries, plus a validateWhen value, an
 * expected-value kind and a required flag. FieldSenario pairs one field with a read-only flag and
 * separate add and edit conditions, each held as a fldCond (allow flag, field, operator, value).
 * These types hold data and defaults only; they check nothing themselves.
 */
using System;
using CustomSharedLib.Enums;

namespace CustomSharedLib.OrdersHasApproval.Contracts
{
    public record OrdrTypeDetails
    {
        /// <summary>
        /// Property initializers run before this body, so these five assignments leave the same
        /// true values the initializers already set.
        /// </summary>
        public OrdrTypeDetails()
        {
            CanAdd = true;
            CanUpdate = true;
            CanDelete = true;
            OrderNoIsRequired = true;
            SeriesIsRequired = true;
        }

        public bool CanAdd { get; set; } = true;

        public bool CanUpdate { get; set; } = true;
        public bool CanDelete { get; set; } = true;
        /// <summary>
        /// A single name and an array both bind to the params string[] constructor; an explicit
        /// array is passed through as the params array itself.
        /// </summary>
        [EffectedField("OrderNo", IsRequired = true)]
        public bool OrderNoIsRequired { get; set; } = true;
        [EffectedField("IsReturnOrder", IsRequired = false)]
        public bool CanReturn { get; set; } = false;
        [EffectedField(new string[] { "PaymentTermsId", "DeliveryTermsId", "PaymentTermNumberOfDays" }, IsRequired = true)]
        public bool TermsRequired { get; set; } = false;
        [EffectedField(new string[]  { "CurrencyId" ,"Item.CurrencyId", "ExchangeRate", "Item.Price", "Item.PriceUnitId" }, IsRequired = true)]
        public bool HasAmount { get; set; } = false;
        public bool HasDiscount { get; set; } = false;
        public bool HasTax { get; set; } = false;
        public bool HasRecurrsion { get; set; } = false;
        /// <summary>
        /// IsRequired is not set here, so it keeps its false default, unlike the neighbouring tags.
        /// </summary>
        [EffectedField("Item.Price")]
        public bool ItemPriceRequired { get; set; } = false;
        [EffectedField("TargetWarehouseId", IsRequired = true)]
        public bool TargetWarehouseRequired { get; set; } = false;
        /// <summary>
        /// Two names are listed for one switch, so FieldNames holds both "SeriesId" and "Series".
        /// </summary>
        [EffectedField("SeriesId", "Series", IsRequired = true)]
        public bool SeriesIsRequired { get; set; } = true;
        public bool AllowNegativeQty { get; set; } = false;
        [EffectedField("WarehouseId", IsRequired = true)]
        public bool WarehouseIsRequired { get; set; } = false;
        [EffectedField("LocationId", IsRequired = true)]
        public bool LocationIsRequired { get; set; } = false;
        [EffectedField("DepartmentId", IsRequired = true)]
        public bool DepartmentIsRequired { get; set; } = false;
        [EffectedField("Justification", IsRequired = true)]
        public bool JustificationIsRequired { get; set; } = false;
        public bool ValidateBatchAndLocation { get; set; } = false;
        public bool ValidateWarehouseLocation { get; set; } = false;
        [EffectedField("Item.BatchId")]
        public bool BatchWithItemLine { get; set; } = false;
        public bool BuildEntriesWhenApprove { get; set; } = false;
        public bool AllowZeroQty { get; set; } = false;
        /// <summary>
        /// Null means no source order type is set for this order type.
        /// </summary>
        public EnumOrderMovementTypes? SourceOrder { get; set; } = null;
        [EffectedField(new string[] { "Item.DepartmentId" }, IsRequired = true)]
        public bool RequireDepartmentInItems { get; set; } = false;
        [EffectedField(new string[] { "SchedualDate" }, IsRequired = true)]
        public bool SchedualDateIsRequired { get; set; } = false;
        [EffectedField(new string[] { "Item.DemandQty" }, IsRequired = true)]
        public bool ItemDemandQtyIsRequired { get; set; } = false;
        [EffectedField(new string[] { "Item.OrderQty" }, IsRequired = true)]
        public bool ItemOrderQtyIsRequired { get; set; } = false;

        [EffectedField(new string[] { "Item.CostPerUnit" }, IsRequired = true)]
        public bool ItemCostIsRequired { get; set; } = false;

        public bool SourceOrderIsRequired { get; set; } = false;
        public bool MustQtyPositiveInResponse { get; set; } = false;
        public bool NullableItemId { get; set; } = false;
    }

    public class EffectedFieldAttribute : Attribute
    {
        /// <summary>
        /// Only one of the two arrays is filled, depending on the constructor used; the other stays
        /// null.
        /// </summary>
        private readonly FieldSenario[] _fields;
        private readonly string[] _fieldNames;
        public FieldSenario[] Fields => _fields;
        public string[] FieldNames => _fieldNames;
        public bool Optional { get; set; }
        public object validateWhen { get; set;}
        public bool IsRequired { get; set;} = false;
        public ExpectedFieldValue expectedFieldValue { get; set; }

        /// <summary>
        /// The name-based form always sets validateWhen to true and the expected value to None,
        /// whatever IsRequired is later set to.
        /// </summary>
        public EffectedFieldAttribute(params string[] fields)
        {            
            _fieldNames = fields;
            validateWhen = true;
            expectedFieldValue = ExpectedFieldValue.None;
        }
        /// <summary>
        /// This form sets neither validateWhen nor expectedFieldValue, so they keep their defaults:
        /// null and the enum's zero value.
        /// </summary>
        public EffectedFieldAttribute(params FieldSenario[] fields)
        {
            _fields = fields;
            
        }
        /// <summary>
        /// Leaving out expectedFieldValue gives NotEmpty, but passing null explicitly gives None,
        /// because of the ?? fallback below.
        /// </summary>
        public EffectedFieldAttribute(object? validateWhen = null, ExpectedFieldValue? expectedFieldValue = ExpectedFieldValue.NotEmpty, bool IsRequired = false, params string[] fields)
        {
            _fieldNames = fields;
            this.validateWhen = validateWhen;
            this.expectedFieldValue = expectedFieldValue ?? ExpectedFieldValue.None;
            this.IsRequired = IsRequired;
        }
    }
    public class FieldSenario
    {
        private readonly string _field;
        private readonly bool isReadOnly;
        private readonly fldCond canEdit;
        private readonly fldCond canAdd;

        public string Field => _field;

        public bool IsReadOnly => isReadOnly;

        public fldCond Edit => canEdit;
        public fldCond Add => canAdd;

        /// <summary>
        /// The add condition is the third argument and edit the fourth, while the fields are
        /// declared with edit first.
        /// </summary>
        public FieldSenario(string field, bool isReadOnly, fldCond add, fldCond edit )
        {
            _field = field;
            this.isReadOnly = isReadOnly;
           
            this.canEdit = edit;
            this.canAdd = add;
        }
        public FieldSenario(string field, bool isReadOnly = false, bool canAdd = true, bool canEdit = false)
        {
            _field = field;
            this.isReadOnly = isReadOnly;
           

            // Each bool becomes a condition: true gives allow true, field "this", operator "=" and
            // value "True" (bool.ToString), while false gives allow false with all three strings
            // null.
            this.canEdit = canEdit ? new(true,"this","=", true.ToString()) : new fldCond(false,null,null,null);
            this.canAdd = canAdd ? new(true, "this", "=", true.ToString()) : new fldCond(false, null, null, null);
        }
      
    }
    public class fldCond
    {
      
        /// <summary>
        /// Omitting every argument gives allow true, field "this", operator "=" and a null value; a
        /// null allow also becomes true, so only an explicit false disallows.
        /// </summary>
        public fldCond(bool? allow = true, string? field = "this", string? oper = "=", string? val = null)
        {
            this.allow = allow??true;
            this.field = field;
            this.oper = oper;
            this.val = val;
        }
        public bool allow { get; set; }
      
        public string? field { get; set; }
      
       
        public string? oper { get; set; }
       
        public string? val { get; set; }
    }
}
