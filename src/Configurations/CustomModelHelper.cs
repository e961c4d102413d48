/*
 * Reflects over the assembly that calls GetModelsWithDocCodeAttribute and returns its concrete
 * IAggregate classes marked with DocCodeAttribute, dropping any whose base class is itself a
 * concrete aggregate. Load and reflection errors are caught and written to the console, so callers
 * get an empty or partly filled list instead of an exception. getFullNo is an unrelated string
 * helper.
 */
using BuildingBlocks.Core.Model;
using System.Reflection;

namespace CustomSharedLib.Configurations
{
    public class CustomModelHelper
    {
        public CustomModelHelper()
        {
        }

        /// <summary>
        /// Plain concatenation with no separator: series "A" and No "001" give "A001"; a null part
        /// counts as empty.
        /// </summary>
        public string getFullNo(string series, string No)
        {
            return series + No;
        }

        public List<Type> GetModelsWithDocCodeAttribute()
        {
            List<Type> modelTypes = new();

            // GetTypes can throw when a referenced assembly fails to load; the catches below log
            // it and return whatever list was built.
            try
            {
                // Assembly tanımlayıcısını al
                Assembly? assembly = Assembly.GetCallingAssembly();

                // Eğer assembly null değilse devam et
                if (assembly != null)
                {
                    // Tüm sınıfları al ve kalıtım ilişkilerini hesapla
                    var allTypes = assembly.GetTypes()
                        .Where(type => type.IsClass && !type.IsAbstract && typeof(IAggregate).IsAssignableFrom(type))
                        .ToList();

                    foreach (var type in allTypes)
                    {
                        // Attribute.IsDefined also counts an attribute inherited from a base class
                        // if the attribute allows inheritance.
                        if (type.IsClass && !type.IsAbstract && Attribute.IsDefined(type, typeof(DocCodeAttribute)))
                        {
                            // A type is skipped when any other concrete aggregate is its base,
                            // attributed or not: with Invoice and SalesInvoice : Invoice both
                            // scanned, SalesInvoice is dropped.
                            bool hasParentWithAttribute = allTypes.Any(t => t != type && type.IsSubclassOf(t));
                            
                            if (!hasParentWithAttribute)
                                modelTypes.Add(type);
                        }
                    }
                }
                else
                {
                    Console.WriteLine("Calling assembly could not be determined.");
                }
            }
            catch (FileNotFoundException ex)
            {
                Console.WriteLine("File not found: " + ex.Message);
            }
            catch (FileLoadException ex)
            {
                Console.WriteLine("File load error: " + ex.Message);
            }
            catch (BadImageFormatException ex)
            {
                Console.WriteLine("Bad image format: " + ex.Message);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error processing calling assembly: " + ex.Message);
            }

            return modelTypes;
        }

    }
}
