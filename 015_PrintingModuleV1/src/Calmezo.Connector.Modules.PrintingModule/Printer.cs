namespace Calmezo.Connector.Modules.PrintingModule
{
    /// <summary>
    /// Defines a worker for printing documents.
    /// </summary>
    public abstract class Printer
    {
        /// <summary>
        /// Prints the file synchronously.
        /// </summary>
        public abstract int Print(string filePath, int copyCount, string printerName, string portName);
    }
}
