using System;
using System.Runtime.InteropServices;

namespace SolneRo.Google.Desktop
{
    /// <summary>
    /// A COM error of Google Desktop, with its HRESULT as a GoogleErrorCode. The COMException is
    /// the inner exception.
    /// </summary>
    public class GoogleDesktopException : Exception
    {
        public enum GoogleErrorCodes
        {
            E_COMPONENT_NOT_REGISTERED = unchecked((int)0x80040002),
            E_SERVICE_NOT_RUNNING = unchecked((int)0x80040009),
            E_COMPONENT_ALREADY_REGISTERED = unchecked((int)0x8004000E),
            S_INDEXING_PAUSED = 0x0004000F
        }

        private GoogleErrorCodes googleErrorCode;

        public GoogleDesktopException(COMException comException)
            : base(comException.Message, comException)
        {
            googleErrorCode = (GoogleErrorCodes)comException.ErrorCode;
        }

        public GoogleErrorCodes GoogleErrorCode
        {
            get { return googleErrorCode; }
        }
    }
}
