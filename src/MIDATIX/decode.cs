/*
 * Runs a framed serial-port protocol: it sends command packets and decodes incoming ones, passing
 * each valid packet addressed to this station to the handlers registered for its command. The
 * DataReceived handler copies incoming bytes into the circular buffer usartbuf, and a background
 * thread polls that buffer every 100 ms, gathers a 10-byte header, checks it, then gathers the
 * body. The serial event thread and the decode thread share usartbuf. Callers configure and open
 * sys_port, set localaddr, register handlers with add_cmd or the indexer, and then call
 * start_decode.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using System.Runtime.InteropServices;
using System.Collections;
using System.Windows;


namespace MIDATIX
{
    class decode
    {
        /// <summary>
        /// Not opened here: send_cmd does nothing and nothing is received until the caller opens
        /// it.
        /// </summary>
        public SerialPort sys_port = new SerialPort();
        public byte localaddr = 0;   //本机地址
        private byte dst_addr = 255;   //目标地址

        public Buffer usartbuf;
        private playload rev_pload = new playload();
        private int rev_num = 0;
        private int time = 0;

        private byte[] rev_buf = new byte[1024];
        private Hashtable Cmds = new Hashtable();
        private Thread t;

        public byte link = 0;

        public byte Dst_addr
        {
            get { return dst_addr; }
            set { dst_addr = value; }
        }
        public delegate void do_cmd_fun(byte[] arg, byte addr);

        /// <summary>
        /// The sum is kept in 16 bits and wraps past 65535; for the bytes 0x4a and 0x57 it is 0xA1.
        /// </summary>
        private UInt16 add_sum(byte[] arg, int len)
        {
            UInt16 sum = 0;
            for (int i = 0; i < len; i++)
            {
                sum += arg[i];
            }
            return sum;
        }

        public void send_cmd(byte cmd, byte[] data, byte len)
        {
            if (!sys_port.IsOpen)
                return;
            UInt16 checksum = 0;
            Sendhead head = new Sendhead();
            //发送小包到串口
            head.head1 = 0x4a;
            head.head2 = 0x57;
            head.addr = dst_addr;
            head.localaddr = localaddr;
            head.cmd = cmd;
            // len counts the payload plus the 2-byte trailing checksum, so 3 data bytes give a len
            // of 5.
            head.len = (byte)(len + 2);
            head.checksum = 0;

            byte[] hd = ByteConvertHelper.Object2Bytes(head);        //获得头数据

            // The header checksum covers every serialized header byte except its own last two, so
            // the header is serialized again once the sum is filled in.
            head.checksum = add_sum(hd, (hd.Length - 2));

            hd = ByteConvertHelper.Object2Bytes(head);

            sys_port.Write(hd, 0, hd.Length);

            checksum = add_sum(data, len);
            if (len > 0)
            {
                try
                {
                    sys_port.Write(data, 0, len);
                }
                catch (Exception)
                { }
            }

            //发送包尾
            try
            {
                // The packet ends with the payload sum written as the two in-memory bytes of a
                // UInt16.
                sys_port.Write(ByteConvertHelper.Object2Bytes(checksum), 0, 2);
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Circular buffer of 1024 bytes in which pw == pr means empty; when a write would make pw
        /// reach pr, pw steps back one slot and the remaining input is dropped, so the buffer never
        /// looks empty while holding data.
        /// </summary>
        public int write_buffer(ref Buffer buf, byte[] data, int len)
        {
            int rlen = len;

            for (int i = 0; len-- > 0; )
            {
                buf.data[buf.pw++] = data[i++];
                if (buf.pw == 1024)
                {
                    buf.pw = 0;
                }
                if (buf.pw == buf.pr)
                {
                    buf.pw--;
                    if (buf.pw < 0)
                        buf.pw = 1023;
                    return rlen - len;
                }
            }
            return rlen;
        }

        private int read_buffer(ref Buffer buf, ref byte[] data, int len)
        {
            int rlen = len;
            int i = 0;

            // Returns the number of bytes copied, stopping early as soon as the buffer runs empty.
            if (buf.pr == buf.pw)
            {
                return 0;
            }

            while (len > 0)
            {
                data[i++] = buf.data[buf.pr++];
                len--;
                if (buf.pr == 1024)
                {
                    buf.pr = 0;
                }
                if (buf.pr == buf.pw)
                {
                    return rlen - len;
                }
            }
            return rlen;
        }

        private void decode_fun()
        {
            while (true)
            {
                Thread.Sleep(100);
                byte[] recv_buf = new byte[100];
                int readnum = 0;

                // The first 10 bytes are gathered into rev_buf as the header before the body
                // length is known.
                if (rev_num < 10)
                {
                    readnum = read_buffer(ref usartbuf, ref recv_buf, 10 - rev_num);
                    recv_buf.CopyTo(rev_buf, rev_num);
                    rev_num += readnum;
                }
                if (rev_num >= 10)
                {
                    rev_pload.head = ((playload)ByteConvertHelper.Bytes2Object(rev_buf, typeof(playload))).head;
                    // A header is accepted only if it starts with 0x4a 0x57, its first 8 bytes sum
                    // to its checksum field, and its length covers at least the trailing checksum.
                    if ((rev_pload.head.head1 == 0x4a) && (rev_pload.head.head2 == 0x57) && (rev_pload.head.checksum == add_sum(rev_buf, 8)) && (rev_pload.head.len >= 2))
                    {
                        if (rev_num < (10 + rev_pload.head.len))
                        {
                            readnum = read_buffer(ref usartbuf, ref recv_buf, Math.Min(10 + rev_pload.head.len - rev_num, recv_buf.Length));
                            // Body bytes go into rev_pload.data at the number of bytes received
                            // past the header.
                            recv_buf.CopyTo(rev_pload.data, rev_num - Marshal.SizeOf(rev_pload.head));
                            rev_num += readnum;
                            if (rev_num >= (10 + rev_pload.head.len))
                            {
                                // The last two bytes of the body are the payload checksum: with
                                // len 5, data[3..4] are compared with the sum of data[0..2].
                                UInt16 sum = BitConverter.ToUInt16(rev_pload.data, rev_pload.head.len - 2);
                                if (sum == add_sum(rev_pload.data, rev_pload.head.len - 2))
                                {
                                    if (rev_pload.head.addr == localaddr)
                                    {

                                        if (Cmds[(CMDS)rev_pload.head.cmd] != null)
                                        {
                                            if (rev_pload.head.len > 2)
                                            {
                                                ((do_cmd_fun)(Cmds[(CMDS)rev_pload.head.cmd])).Invoke(rev_pload.data, rev_pload.head.localaddr);
                                            }
                                            else
                                            {
                                                ((do_cmd_fun)(Cmds[(CMDS)rev_pload.head.cmd])).Invoke(null, rev_pload.head.localaddr);
                                            }
                                        }
                                    }

                                }
                                rev_num = 0;
                            }
                        }
                    }
                    else
                        Array.Copy(rev_buf, 1, rev_buf, 0, --rev_num);
                }
                if (readnum > 0)
                    time = 0;
                else
                    time++;
                // After 21 polls in a row with nothing read (about 2.1 seconds), a partly received
                // packet is thrown away.
                if (time > 20)
                {
                    time = 0;
                    rev_num = 0;
                }
            }
        }

        public decode()
        {
            rev_pload.data = new byte[1024];
            usartbuf.data = new byte[1024];
            // The thread is created here but starts only in start_decode, which can be called
            // once.
            t = new Thread(new ThreadStart(decode_fun));
            sys_port.DataReceived += new SerialDataReceivedEventHandler(sys_port_DataReceived);
        }

        /// <summary>
        /// Runs on the serial port's event thread and only buffers bytes; decoding happens on the
        /// decode thread.
        /// </summary>
        private void sys_port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            int readnum = sys_port.BytesToRead;

            byte[] buf = new byte[readnum];

            int recvnum = sys_port.Read(buf, 0, readnum);

            write_buffer(ref usartbuf, buf, recvnum);
        }

        public void start_decode()
        {
            t.Start();         //开启线程
        }

        public void stop_decode()
        {
            t.Abort();         //终止线程
        }


        /// <summary>
        /// Setting through the indexer replaces any handlers already registered for the command.
        /// </summary>
        public do_cmd_fun this[CMDS key]
        {
            get
            {
                return (do_cmd_fun)Cmds[key];
            }
            set
            {
                Cmds[key] = value;
            }
        }
        public void add_cmd(CMDS CMD, do_cmd_fun cmd_fun)
        {
            // Registering again for a command combines the delegates, so every handler runs, in
            // the order they were added.
            if (Cmds[CMD] != null)
            {
                do_cmd_fun fun = Cmds[CMD] as do_cmd_fun;
                fun += cmd_fun;
                Cmds[CMD] = fun;
            }
            else
            {
                Cmds[CMD] = cmd_fun;
            }
        }
    }
}
