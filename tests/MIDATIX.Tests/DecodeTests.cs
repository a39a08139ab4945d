/*
 * Tests the receive decoder end to end. Each test registers a recording handler for every command,
 * starts the decoder, writes frames into its receive buffer and waits on a queue for handler
 * calls. Frames are built as the meter sends them, optionally with a faulty checksum or another
 * address, so a test can show which frames reach a handler and which are dropped. stop_decode runs
 * in a finally block, so the decoder stops even when an assertion fails.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using Xunit;

namespace MIDATIX.Tests
{
    public class DecodeTests
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

        // A reply as the meter sends it: header, data, data checksum, built as send_cmd builds one.
        private static byte[] Frame(CMDS cmd, byte[] data, byte addr = 0, byte meter = 7, int headFault = 0, int dataFault = 0)
        {
            // len counts the data plus its two-byte checksum, so a frame with no data still has
            // len 2.
            var head = new Sendhead { head1 = 0x4a, head2 = 0x57, addr = addr, localaddr = meter, cmd = (byte) cmd, len = (UInt16) (data.Length + 2) };
            var hd = ByteConvertHelper.Object2Bytes(head);
            UInt16 sum = 0;
            // The header checksum is the UInt16 sum of bytes 0 to 7, everything before the
            // checksum field. headFault is added after the sum, so headFault 1 makes the checksum
            // one too large.
            for (var i = 0; i < 8; i++) sum += hd[i];
            head.checksum = (UInt16) (sum + headFault);
            hd = ByteConvertHelper.Object2Bytes(head);
            UInt16 checksum = 0;
            // UInt16 addition wraps, so only the low 16 bits of the data sum are kept: a sum of
            // 70000 becomes 4464.
            foreach (var b in data) checksum += b;
            var tail = ByteConvertHelper.Object2Bytes((UInt16) (checksum + dataFault));
            var frame = new byte[hd.Length + data.Length + 2];
            hd.CopyTo(frame, 0);
            data.CopyTo(frame, hd.Length);
            tail.CopyTo(frame, hd.Length + data.Length);
            return frame;
        }

        private static void Feed(decode port, byte[] bytes)
        {
            port.write_buffer(ref port.usartbuf, bytes, bytes.Length);
        }

        private static void Running(Action<decode, BlockingCollection<Tuple<CMDS, byte[], byte>>> body)
        {
            var port = new decode();
            var calls = new BlockingCollection<Tuple<CMDS, byte[], byte>>();
            foreach (CMDS cmd in Enum.GetValues(typeof(CMDS)))
            {
                var c = cmd;
                // The data is cloned at call time, so the recorded bytes stay as the handler saw
                // them even if the array changes later. A null argument is recorded as null.
                port.add_cmd(c, (arg, addr) => calls.Add(Tuple.Create(c, arg == null ? null : (byte[]) arg.Clone(), addr)));
            }
            port.start_decode();
            try
            {
                body(port, calls);
            }
            finally
            {
                port.stop_decode();
            }
        }

        private static Tuple<CMDS, byte[], byte> Next(BlockingCollection<Tuple<CMDS, byte[], byte>> calls)
        {
            Tuple<CMDS, byte[], byte> call;
            // Waits up to 5 seconds for a call and fails the test if none arrives.
            Assert.True(calls.TryTake(out call, Wait), "no handler was called");
            return call;
        }

        [Fact]
        public void ReplyFrameReachesItsHandlerWithDataAndMeterAddress()
        {
            Running((port, calls) =>
            {
                Feed(port, Frame(CMDS.CMD_PUSH_dbm, new byte[] { 1, 2, 3, 250 }, meter: 9));

                var call = Next(calls);
                Assert.Equal(CMDS.CMD_PUSH_dbm, call.Item1);
                // Only the first four bytes are compared, so the array the handler gets may be
                // longer than the data sent.
                Assert.Equal(new byte[] { 1, 2, 3, 250 }, Sub(call.Item2, 4));
                // Item3 is the meter's localaddr from the header (9 here), not the addr field.
                Assert.Equal(9, call.Item3);

                // A stray byte before a frame costs that byte, not the frame.
                Feed(port, new byte[] { 0x4a });
                Feed(port, Frame(CMDS.CMD_LINK, new byte[] { 8 }));
                Assert.Equal(CMDS.CMD_LINK, Next(calls).Item1);
            });
        }

        [Fact]
        public void FramesWithBadChecksumOrOtherAddressCallNoHandler()
        {
            Running((port, calls) =>
            {
                var data = new byte[] { 5, 6 };
                var badHead = Frame(CMDS.CMD_PUSH_ZERO, data, headFault: 1);
                // Only the 10 header bytes of this frame are fed. LINK still arriving later shows
                // that the bad header did not hold back the bytes after it.
                Feed(port, Sub(badHead, 10));
                Feed(port, Frame(CMDS.CMD_PUSH_ZERO, data, dataFault: 1));
                Feed(port, Frame(CMDS.CMD_PUSH_ZERO, data, addr: 3));
                Feed(port, Frame(CMDS.CMD_LINK, data));

                // Frames are fed in order, so LINK being the first call shows that none of the
                // three earlier frames reached a handler.
                Assert.Equal(CMDS.CMD_LINK, Next(calls).Item1);
                Assert.Empty(calls);
            });
        }

        [Fact]
        public void HeaderOnlyFrameGivesNullAndLateDataIsStillDecoded()
        {
            Running((port, calls) =>
            {
                Feed(port, Frame(CMDS.CMD_PUSH_UPDATA, new byte[0]));
                var call = Next(calls);
                Assert.Equal(CMDS.CMD_PUSH_UPDATA, call.Item1);
                // A frame with len 2 and no data gives the handler null, not an empty array.
                Assert.Null(call.Item2);

                var frame = Frame(CMDS.CMD_PUSH_READTHR, new byte[] { 42, 43, 44 });
                Feed(port, Sub(frame, 10));
                // The pause leaves the decoder holding only a header. The data fed after it must
                // still complete the same frame.
                Thread.Sleep(350);
                var rest = new byte[frame.Length - 10];
                Array.Copy(frame, 10, rest, 0, rest.Length);
                Feed(port, rest);
                call = Next(calls);
                Assert.Equal(CMDS.CMD_PUSH_READTHR, call.Item1);
                Assert.Equal(new byte[] { 42, 43, 44 }, Sub(call.Item2, 3));
            });
        }

        private static byte[] Sub(byte[] bytes, int len)
        {
            var part = new byte[len];
            Array.Copy(bytes, part, len);
            return part;
        }
    }
}
