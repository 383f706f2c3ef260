/*
 * Exception for a file that another process is using; it keeps the path and wraps the original
 * error as the inner exception.
 */
using System;

namespace TACLibrary
{
    public class TACAlreadyOpenedException : Exception
    {
        public string FilePath { get; private set; }

        public TACAlreadyOpenedException(string filePath, Exception ex) :
            base(String.Format("The process cannot access the file '{0}' because it is being used by another process.", filePath), ex)
        {
            FilePath = filePath;
        }
    }
}
