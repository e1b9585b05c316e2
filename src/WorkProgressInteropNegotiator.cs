using System.Runtime.InteropServices;

namespace LEDController
{
    /// <summary>
    /// Callbacks handed to MFD3D.MF3DGetDataFromVideo; marshalled as a pointer to a struct of two
    /// function pointers, in this order. Keep the instance alive until the call returns.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class WorkProgressInteropNegotiator
    {
        public ReportProgressCallback reportProgress;
        public CancellationPendingCallback cancellationPending;

        public WorkProgressInteropNegotiator(ReportProgressCallback reportProgress, CancellationPendingCallback cancellationPending)
        {
            this.reportProgress = reportProgress;
            this.cancellationPending = cancellationPending;
        }
    }
}
