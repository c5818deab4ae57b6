/*
 * Three-valued result of an encryption check; SafeQCryptoProvider returns only Negative or
 * Positive.
 */
namespace Configuration
{
    public enum DetectionResult
    {
        Negative = 0,
        Positive = 1,
        NotSure = 2
    }
}
