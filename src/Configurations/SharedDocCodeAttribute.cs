/*
 * Attribute holding one name, set at construction and read through Name; a null name is kept as
 * is.
 */
namespace CustomSharedLib.Configurations
{
    public class SharedDocCodeAttribute : Attribute
    {
        private readonly string name;

        public string Name => name;

        public SharedDocCodeAttribute(string name)
        {
            this.name = name;
        }
    }
}
