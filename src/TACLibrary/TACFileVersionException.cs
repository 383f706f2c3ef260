/*
 * Exception carrying the version a file was written with and the version the program now expects.
 */
using System;

namespace TACLibrary
{
    public class TACOldFileException : Exception
    {
        public Version FileVersion { get; private set; }
        public Version CurrentTACFileVersion { get; private set; }

        public TACOldFileException(Version fileVersion, Version currentTACFileVersion, string message)
            : base(message)
        {
            FileVersion = fileVersion;
            CurrentTACFileVersion = currentTACFileVersion;
        }
    }
}
