/*
 * Validates module-specific fields of an order record and writes request values into them, using
 * the field declarations the record exposes. Each declared field is matched to a public property
 * of the same name. The field is then checked against read-only, required and add/edit conditions
 * written as "Property=Value" strings, optionally validated against a custom lookup by document
 * code, and written onto the record by reflection.
 */
using System.Reflection;
using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.Exceptions;
using CustomSharedLib.OrdersHasApproval.Dtos;
using CustomSharedLib.LookupConfigs;
using MapsterMapper;
using Microsoft.Extensions.Logging;


namespace CustomSharedLib.CommonOrder.Features
{
    public record CommonOrderSpecificFields : ICommonOrderSpecificFields
    {
        private readonly IMapper _mapper;
        private readonly ILogger<CommonOrderSpecificFields> _logger;
        private readonly ICustomEntityLookup _customEntityLookup;

        public CommonOrderSpecificFields(ICustomEntityLookup customEntityLookup,
        IMapper mapper,
            ILogger<CommonOrderSpecificFields> logger)
        {
            _mapper = mapper;
            _logger = logger;
            _customEntityLookup = customEntityLookup;

        }

        public async Task validateRecordSpecificFields<TEntity>(TEntity record, bool isAdd, Dictionary<string, string> requestFields = null) where TEntity : class
        {

            var specificFields = record.GetDeclaredSpecificFields<TEntity>();

            var lowerCaseDictionary = new Dictionary<string, string>();
            if (specificFields != null && requestFields != null)
            {
                // Keys are lowercased so that request names match field names regardless of case;
                // two request keys that differ only by case make ToDictionary throw. With no
                // request fields the dictionary stays empty, so nothing is written.
                lowerCaseDictionary = requestFields?.ToDictionary(entry => entry.Key.ToLower(), entry => entry.Value);
            }

            if (specificFields != null)
            {
                bool hasKey;
                foreach (var field in specificFields)
                {

                    PropertyInfo proInfo = typeof(TEntity).GetProperty(field.FieldName);
                    if (proInfo == null)
                    {
                        throw new ValidationException($"Undefined property ({field.FieldName})");
                    }
                    // A field absent from the request gets a null value and is never written,
                    // because the write below needs hasKey; the record keeps its current value.
                    hasKey = lowerCaseDictionary.TryGetValue(field.FieldName.ToLower(), out string value);

                    var newvalue = field.GetValue(value);
                    if (field.attr != null)
                    {

                        // A field whose ReadOnly condition holds is skipped entirely, including
                        // the required check.
                        if (!isValidFieldCond<TEntity>(record, field.attr.ReadOnly))
                        {
                            if (!string.IsNullOrEmpty(field.attr.RequiredWhen) && record.isValidFieldCond<TEntity>(field.attr.RequiredWhen) && newvalue == null)
                            {
                                throw new ValidationException($"Field ({field.FieldName}) is required");
                            }
                            if (record.isValidFieldCond<TEntity>(isAdd ? field.attr.Add : field.attr.Edit) == true && hasKey)
                            {
                                // The raw request string, not the converted value, is sent to the
                                // lookup. The result must contain an item whose Id equals that
                                // string ignoring case, and a null lookup result also fails.
                                if (!string.IsNullOrEmpty(field.DocCode) && value != null)
                                {
                                    var validLookup = await _customEntityLookup.GetCustomLookupByDocCode(field.DocCode, _logger, new List<string>() { value });
                                    if (validLookup == null || !validLookup.Items.Where(f => f.Id.Equals(value, StringComparison.InvariantCultureIgnoreCase)).Any())
                                        throw new ValidationException($"Field ({field.FieldName}) is invalid value");
                                }

                                proInfo.SetValue(record, newvalue);

                            }

                        }
                    }
                }
            }
        }

        /// <summary>
        /// Evaluates a condition string against the record: "Status=Draft" reads the Status
        /// property and compares its string form with "Draft" through Equals2. Parts after a second
        /// '=' are ignored, and a missing property or a null value gives false. A string without
        /// '=' is itself compared with "true".
        /// </summary>
        private bool isValidFieldCond<TEntity>(TEntity record, string cond) where TEntity : class
        {
            var condParts = cond.Split("=");

            if (condParts.Length >= 2)
            {
                PropertyInfo proInfo = typeof(TEntity).GetProperty(condParts[0]);


                if (proInfo != null)
                {
                    var value = proInfo.GetValue(record);
                    if (value != null)
                    {
                        return CustomSharedLibExtensions.Equals2(value.ToString(), condParts[1]);
                    }

                }
            }
            else if (condParts.Length == 1)
            {
                return CustomSharedLibExtensions.Equals2(condParts[0], "true");
            }
            return false;
        }
    }
}
