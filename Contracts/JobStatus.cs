/*
 * Final outcome of a job, worked out by DocumentToPrint.Status.
 */
namespace Contracts
{
    public enum JobStatus
    {
        Processed,
        ConversionFailed,
        ProcessingFailed,
        SendFailed
    }
}
