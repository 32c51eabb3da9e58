/*
 * Holds a property key, a format GUID followed by an integer id, laid out sequentially for native
 * interop.
 */
using System;
using System.Runtime.InteropServices;

namespace CoreAudioApi 
{
    [StructLayout(LayoutKind.Sequential)]
    public struct PropertyKey
    {
        public Guid fmtid;
        public int pid;
    };
}
