/*
 * Extracts the plain text of a SecureString. GetString copies it into an unmanaged Unicode buffer,
 * builds a managed string from it, and then zeroes and frees the buffer in a finally block.
 * GetBytes encodes that string with Encoding.Default.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

namespace TordeMex.Domain
{
    public static class SecureStringExtensions
    {
        public static string GetString(this SecureString value)
        {
            var valuePtr = IntPtr.Zero;
            try
            {
                valuePtr = Marshal.SecureStringToGlobalAllocUnicode(value);
                return Marshal.PtrToStringUni(valuePtr);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(valuePtr);
            }
        }

        public static byte[] GetBytes(this SecureString value)
        {
            return Encoding.Default.GetBytes(value.GetString());
        }        
    }
}
