/*
 * Holds the fixed settings used for one print: whether the document printed, the printer address,
 * forced black-and-white, forced duplex, and the copy count.
 */
namespace Contracts
{
    public class PrintInfo
    {
        public readonly int Copies;
        public readonly bool ForceBw;
        public readonly bool ForceDuplex;
        public readonly bool Printed;
        public readonly string PrinterIp;

        public PrintInfo(bool printed, string printerIp, bool forceBw, bool forceDuplex, int copies)
        {
            this.Printed = printed;
            PrinterIp = printerIp;
            ForceBw = forceBw;
            ForceDuplex = forceDuplex;
            Copies = copies;
        }
    }
}
