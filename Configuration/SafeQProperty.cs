/*
 * Mutable key/value pair holding one property as strings.
 */
namespace Configuration
{
    public class SafeQProperty
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
