/*
 * Two spooling choices, Lpr or Https, with values 0 and 1 by order.
 */
namespace Configuration
{
    public enum SpoolingMethod
    {
        Lpr,
        Https
    }
}
