/*
 * Shared protocol constants and packed structs. DebugLevel bounds what writeDebugLevel accepts,
 * and ErrType gives the integer results the test cases return. FlashIdType, OTPCmd and SpCmd
 * supply the byte codes that W800RomUtils compares or puts into frames. Pack = 1 fixes the byte
 * layouts that are copied into payloads.
 */
using System.Runtime.InteropServices;

namespace FirmUpdate.Common
{
    /// <summary>
    /// writeDebugLevel uses TDE as its lower bound and CLOSE as its upper bound, so any value added
    /// outside 0 to 2 would be rejected there.
    /// </summary>
    public enum DebugLevel : int
    {
        WM_DEBUG_LEVEL_TDE = 0,
        WM_DEBUG_LEVEL_NTDE = 1,
        WM_DEBUG_LEVEL_CLOSE = 2,
    }

    /// <summary>
    /// Test cases cast these to int as their DoTest result, with ErrNo (0) meaning success.
    /// </summary>
    public enum ErrType : int
    {
        ErrInit = -2,
        ErrUnknow = -1,
        ErrNo = 0,
        ErrOpenUart = 1,
        ErrTransferData = 2,
        ErrVersionNo = 3,
        ErrNetTest = 4,
        ErrNoNetTest = 5,
        ErrNetTesting = 6,
        ErrMacWrite = 7,
        ErrMacRead = 8,
        ErrGainWrite = 9,
        ErrDevIdWrite = 10,
        ErrDevIdRead = 11,
        ErrCheckVer = 12,
        ErrWriteSignature = 13,
        ErrReadOTP = 14,
        ErrWriteOTP = 15,
        ErrProductDevWrite = 16,
        ErrUserCancel = 17,
        ErrFlsUidRead = 18,
        ErrKeyWrite = 19,
        ErrKeyRead = 20,
        ErrKeyExist = 21,
        ErrKeyWriteOK = 22,
        ErrWriteDebugLevel = 23,
        ErrLockOTP = 24,
        ErrFileNotFound = 25,
        ErrChangeBuad = 26,
        ErrParamInvalid = 27,
        ErrResetFail = 28,
        ErrHasNoDeviceId = 29,
        /// <summary>
        /// The last four members are aliases that share an earlier value; for example ErrNetTest0
        /// equals ErrNoNetTest (5). A switch therefore cannot have separate cases for a name and
        /// its alias.
        /// </summary>
        ErrNetTest0 = ErrNoNetTest,
        ErrNetTest1 = ErrNetTest,
        ErrKeyAlreadyWrite = ErrKeyExist,
        ErrKeyUnmatch = ErrKeyWrite,
    }

    /// <summary>
    /// With Pack = 1 this is 8 bytes (4 + 2 + 2), which is exactly the length setOtpWrParam copies
    /// into the start of its payload.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct FLASH_OTP_WR_PARAM
    {
        public uint eraseAddr;
        public ushort eraseSize;
        public ushort pageSize;
    }

    /// <summary>
    /// Compared with the low byte of the flash ID in readOtpBaseAddr, where every member except
    /// SPIFLASH_MID_ESMT has a case and any other byte throws.
    /// </summary>
    public enum FlashIdType : int
    {
        SPIFLASH_MID_GD = 0xC8,
        SPIFLASH_MID_ESMT = 0x1C,
        SPIFLASH_MID_PUYA = 0x85,
        SPIFLASH_MID_WINBOND = 0xEF,
        SPIFLASH_MID_FUDANMICRO = 0xA1,
        SPIFLASH_MID_BOYA = 0x68,
        SPIFLASH_MID_XMC = 0x20,
        SPIFLASH_MID_XTX = 0x0B,
        SPIFLASH_MID_TSINGTENG = 0xEB,
        SPIFLASH_MID_TSINGTENG_1MB = 0xCD,
    }

    /// <summary>
    /// Sent as the first payload byte of the OTP parameter read and write commands to choose the
    /// parameter.
    /// </summary>
    public enum OTPCmd : int
    {
        OTP_CMD_HEADER = 0,
        OTP_CMD_SE_LVL = 1,
        OTP_CMD_CHIPID = 2,
        OTP_CMD_RIMG_ADDR = 3,
        OTP_CMD_UIMG_ADDR = 4,
        OTP_CMD_SIGN_PUBKEY_ADDR = 5,
        OTP_CMD_FLS_PARAMS = 6,
        OTP_CMD_PARAM_RESERVED = 7,
    }

    public enum SpCmd : int
    {
        SPCMD_CHBD = 49,
        SPCMD_WR_BT_MAC = 51,
        SPCMD_RD_BT_MAC = 52,
        SPCMD_WR_GAIN = 53,
        SPCMD_RD_GAIN = 54,
        SPCMD_WR_MAC = 55,
        SPCMD_RD_MAC = 56,
        SPCMD_WR_OTP_PARAM = 57,
        SPCMD_RD_OTP_PARAM = 58,
        SPCMD_RD_LAST_ERR = 59,
        SPCMD_RD_FLSID = 60,
        SPCMD_SET_OPT_WR_PARAM = 61,
        SPCMD_RD_ROMVER = 62,
        SPCMD_RESET = 63,
        SPCMD_BW_START = 64,
        SPCMD_BW_CAPTURE = 65,
        SPCMD_BW_STOP = 66,
        SPCMD_RX_START = 67,
        SPCMD_TX_START = 68,
        SPCMD_RX_RESULT = 69,
        SPCMD_TEST_STOP = 70,
        SPCMD_TEST_HANDSHAKE = 71,
        SPCMD_RD_REG = 72,
        SPCMD_WR_REG = 73,
        SPCMD_RD_FLS = 74,
        SPCMD_WR_FLS = 75,
        SPCMD_RD_OTP = 76,
        SPCMD_WR_OTP = 77,
        SPCMD_UNLOCK_FLS = 78,
        SPCMD_LOCK_FLS = 79,
        SPCMD_RD_FLS_UID = 80,
        SPCMD_CFG_DECRYPT_KEY = 81,
        SPCMD_LOCK_OTP = 82,
    }

    /// <summary>
    /// With Pack = 1, the fifteen uint fields and two ushort fields make 64 bytes with no padding.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct __T_BOOTER
    {
        public uint magic_no;
        public ushort img_type;
        public ushort zip_type;
        public uint run_img_addr;
        public uint run_img_len;
        public uint img_header_addr;
        public uint upgrade_img_addr;
        public uint run_org_checksum;
        public uint upd_no;
        public uint ver0;
        public uint ver1;
        public uint ver2;
        public uint ver3;
        public uint _reserved0;
        public uint _reserved1;
        public uint next;
        public uint hd_checksum;
    }
}
