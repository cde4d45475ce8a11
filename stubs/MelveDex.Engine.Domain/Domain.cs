// Stand-in for the point-of-sale engine's domain library: the exception base and the barcode
// reader types that the plug-in names.
using System;

namespace MelveDex.Engine.Domain
{
    public class EngineException : Exception
    {
        public EngineException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }
}

namespace MelveDex.Engine.Domain.BarcodeReader
{
    public interface IBarcodeReaderService
    {
    }

    public interface IBarcodeReader
    {
        IBarcodeReaderService GetBarcodeReaderService();
    }
}
