/*
 * Holds tag string constants, currently only the one for mobile.
 */
namespace Contracts
{
    public abstract class SafeQTags
    {
        public const string Mobile = "Mobile";
    }
}
