/*
 * Exception for a main application executable that was not found on disk, keeping the path that
 * was checked in FilePath; StartMainApp throws it through the single-path constructor.
 */
namespace Calmezo.Connector
{
    using System;
    using System.Runtime.Serialization;

    [Serializable]
    public class MainApplicationExeFileNotFoundException : ApplicationException
    {
        public const string DefaultMessage = "Main application executable file was not found.";
        /// <summary>
        /// {0} is replaced with the file path in the path-only constructors.
        /// </summary>
        public const string DefaultMessageMask = "Main application executable file was not found on path '{0}'.";

        /// <summary>
        /// FilePath stays null with this constructor.
        /// </summary>
        public MainApplicationExeFileNotFoundException()
            : base(MainApplicationExeFileNotFoundException.DefaultMessage)
        {
        }

        /// <summary>
        /// Path-only form: the message is the mask filled with the path.
        /// </summary>
        public MainApplicationExeFileNotFoundException(string filePath)
            : this(filePath,
                string.Format(MainApplicationExeFileNotFoundException.DefaultMessageMask, filePath))
        {
        }

        public MainApplicationExeFileNotFoundException(string filePath, string message)
            : base(message)
        {
            this.FilePath = filePath;
        }

        /// <summary>
        /// Same as the path-only form but keeps the underlying cause.
        /// </summary>
        public MainApplicationExeFileNotFoundException(string filePath, Exception innerException)
            : this(filePath,
                string.Format(MainApplicationExeFileNotFoundException.DefaultMessageMask, filePath),
                innerException)
        {
        }

        public MainApplicationExeFileNotFoundException(string filePath, string message, Exception innerException)
            : base(message, innerException)
        {
            this.FilePath = filePath;
        }

        protected MainApplicationExeFileNotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        /// Set only by the constructors that take a path, and read-only afterwards.
        /// </summary>
        public string FilePath { get; }
    }
}
