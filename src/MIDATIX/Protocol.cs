using System;
using System.Runtime.InteropServices;

namespace MIDATIX
{
    /// <summary>
    /// 命令码 (command codes).
    /// The meter's own numbers are not in the source: these values only keep
    /// each command distinct and within a byte. Replace them with the meter's.
    /// </summary>
    enum CMDS : byte
    {
        CMD_LINK = 0x01,
        CMD_PUSH_CAL,
        CMD_PUSH_OPM,
        CMD_PUSH_DEF_CAL,
        CMD_PUSH_SET_ADDR,
        CMD_PUSH_UPDATA,
        CMD_PUSH_ZERO,
        CMD_PUSH_READTHR,
        CMD_PUSH_READrelatethr,
        CMD_PUSH_SET_THR,
        CMD_PUSH_DEL,
        CMD_SET_TIME,
        CMD_PUSH_dbm,
        CMD_BEGIN_DEF_CAL
    }

    /// <summary>
    /// 包头 (frame header): 10 bytes, checksum = sum of the first 8.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct Sendhead
    {
        public byte head1;
        public byte head2;
        public byte addr;
        public byte localaddr;
        public UInt16 cmd;
        public UInt16 len;
        public UInt16 checksum;
    }

    /// <summary>
    /// 数据包 (frame): header and data, 1024 bytes in all.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct playload
    {
        public Sendhead head;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1014)]
        public byte[] data;
    }

    /// <summary>
    /// 接收环形缓冲区 (receive ring buffer).
    /// </summary>
    struct Buffer
    {
        public byte[] data;
        public int pw;
        public int pr;
    }
}
