/*
 * Packed to 12 bytes (4 + 2 + 4 + 2), the address record that writeSignPubKey sends.
 */
using System.Runtime.InteropServices;

namespace FirmUpdate.UI
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct OTP_Param_Addr_t
    {
        public uint addr0;
        public short len0;
        public uint addr1;
        public short len1;
    }
}
