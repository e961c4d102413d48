/*
 * Class-level attribute holding two descriptions for a class, exposed as Desc_ar and Desc_en.
 */
namespace CustomSharedLib.Configurations;

[AttributeUsage(AttributeTargets.Class)]
public class DocDescriptionAttribute : Attribute
{
    private readonly string desc_ar;
    private readonly string desc_en;

    public string Desc_ar => desc_ar;
    public string Desc_en => desc_en;

    public DocDescriptionAttribute(string desc_ar, string desc_en)
    {
        this.desc_ar = desc_ar;
        this.desc_en = desc_en;
    }
    /// <summary>
    /// Single-text form: Desc_ar and Desc_en both receive the same string.
    /// </summary>
    public DocDescriptionAttribute(string desc)
    {
        this.desc_ar = desc;
        this.desc_en = desc;
    }

}
