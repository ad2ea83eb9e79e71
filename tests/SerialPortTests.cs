/*
 * Tests the shared NCS_M_serial_port against a socat pseudo-terminal pair, with the model opening
 * one end and the test acting as the sensor on the other. Connect builds a fresh pair and
 * re-points the singleton at it, so each test starts from its own port. The tests check frames
 * going out, replies coming back whole or discarded, a read timeout and a port switch. Disposing a
 * pair kills socat and deletes its temporary link folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using NCS_M_Parametrization.Model;
using Xunit;

namespace NCS_M_Parametrization.Tests
{
    /// <summary>
    /// A pseudo-terminal pair from socat: Port is the COM port the model opens, Sensor the
    /// sensor's end, opened as a plain SerialPort.
    /// </summary>
    sealed class PtyPair : IDisposable
    {
        readonly string folder = Directory.CreateTempSubdirectory().FullName;
        readonly Process socat;
        public string Port => Path.Combine(folder, "A");
        string SensorEnd => Path.Combine(folder, "B");
        public SerialPort Sensor { get; }

        public PtyPair()
        {
            socat = Process.Start("socat", $"pty,raw,echo=0,link={Port} pty,raw,echo=0,link={SensorEnd}");
            // Waits up to 50 tries of 100 ms, about 5 s, for socat to create both links before
            // opening the sensor end.
            for (int i = 0; i < 50 && !(File.Exists(Port) && File.Exists(SensorEnd)); i++)
                Thread.Sleep(100);
            Sensor = new SerialPort(SensorEnd) { ReadTimeout = 2000 };
            Sensor.Open();
        }

        /// <summary>
        /// Loops because Read may return fewer bytes than asked; each pass asks only for what is
        /// still missing.
        /// </summary>
        public byte[] Receive(int count)
        {
            var buffer = new byte[count];
            for (int offset = 0; offset < count; )
                offset += Sensor.Read(buffer, offset, count - offset);
            return buffer;
        }

        public void Dispose()
        {
            Sensor.Close();
            socat.Kill();
            socat.WaitForExit();
            Directory.Delete(folder, true);
        }
    }

    public class SerialPortTests
    {
        static readonly byte[] StatusFrame = { 0xFF, 0xA5, 0x00, 0x60, 0, 0, 0, 0, 0xFB, 0xFD };

        readonly NCS_M_serial_port port = NCS_M_serial_port.instance();

        /// <summary>
        /// Builds consecutive byte values from first; for example, first 0xD8 and length 40 gives
        /// 0xD8 up to 0xFF, and the byte cast wraps past 0xFF.
        /// </summary>
        static byte[] Reply(byte first, int length)
        {
            var reply = new byte[length];
            for (int i = 0; i < length; i++)
                reply[i] = (byte)(first + i);
            return reply;
        }

        PtyPair Connect()
        {
            var pair = new PtyPair();
            // The singleton may still be open from an earlier test, and SerialPort does not allow
            // changing PortName while the port is open.
            port.close();
            port.portname(pair.Port);
            return pair;
        }

        byte[] Read(int count)
        {
            var received = new byte[count];
            port.read(received, 0, count);
            return received;
        }

        [Fact]
        public async Task FrameGoesOutWholeAndReplyInPiecesComesBackWhole()
        {
            using var pair = Connect();

            port.write(StatusFrame, 0, 10);
            Assert.Equal(StatusFrame, pair.Receive(10));

            byte[] reply = Reply(0xD8, 40);
            pair.Sensor.Write(reply, 0, 20);
            // The second half arrives 150 ms later, under the model's 500 ms read timeout, so read
            // must join both pieces into 40 bytes.
            var rest = Task.Run(() => { Thread.Sleep(150); pair.Sensor.Write(reply, 20, 20); });
            Assert.Equal(reply, Read(40));
            await rest;
        }

        [Fact]
        public void DiscardInBufferDropsStaleReply()
        {
            using var pair = Connect();

            pair.Sensor.Write(Reply(0x10, 10), 0, 10);
            // Lets the stale 10 bytes reach the model's input buffer first, so discardinbuffer
            // actually drops them before the new reply.
            Thread.Sleep(200);
            port.discardinbuffer();

            byte[] reply = Reply(0x80, 40);
            pair.Sensor.Write(reply, 0, 40);
            Assert.Equal(reply, Read(40));
        }

        [Fact]
        public void ReadWithNoReplyTimesOut()
        {
            using var pair = Connect();

            // The sensor end sends nothing, so read blocks until the 500 ms ReadTimeout expires.
            Assert.Throws<TimeoutException>(() => Read(10));
        }

        [Fact]
        public void CloseThenPortnameMovesToTheOtherPort()
        {
            using var first = Connect();
            using var second = new PtyPair();
            port.close();
            port.portname(second.Port);

            port.write(StatusFrame, 0, 10);
            Assert.Equal(StatusFrame, second.Receive(10));
        }
    }
}
