/*
 * Tags a class with a document code, read back through Name.
 */
namespace CustomSharedLib.Configurations;

[AttributeUsage(AttributeTargets.Class)]
public class DocCodeAttribute(string name) : Attribute
{
    private readonly string name = name;

    public string Name => name;
}
