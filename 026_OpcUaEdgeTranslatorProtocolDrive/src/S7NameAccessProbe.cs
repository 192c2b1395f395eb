using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

using global::S7CommPlusDriver;

using static global::S7CommPlusDriver.S7p;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>
    /// Says why an access by name was refused, when the connection the library knows only as a number.
    /// </summary>
    internal static class S7NameAccessProbe
    {
        /// <summary>The TSAP the access by name opens an ISO connection at, the whole name of it.</summary>
        internal const string RemoteTsap = "SIMATIC-ROOT-HMI";

        /// <summary>The TSAP a PC opens such a connection from.</summary>
        internal const ushort LocalTsap = 0x0600;

        /// <summary>The id that opens and closes every S7CommPlus telegram.</summary>
        private const byte S7CommPlusProtocolId = 0x72;

        /// <summary>The function code of InitSSL.</summary>
        private const ushort InitSslFunction = 0x05B3;

        /// <summary>The connect codes of a CPU that refused the ISO connection.</summary>
        private const int IsoConnectRefused = 0x00010000;
        private const int IsoInvalidPdu = 0x00030000;

        /// <summary>The connect codes of a CPU that took the TCP connection and did not answer the ISO connection.</summary>
        private const int TcpReceiveTimeout = 0x00000004;
        private const int TcpDataReceive = 0x00000005;

        /// <summary>
        /// Opens the probe's own connection to the CPU and asks it for what it answers the access by name's
        /// first request, then names what the answer says.
        /// </summary>
        public static S7NameProbeAnswer Ask(string host, int port, int timeoutMs)
        {
            // This is the probe's own ISO connection, apart from the failed session, with connect,
            // receive and send all bounded by the probe's wait.
            var client = new S7Client
            {
                PLCPort = port,
                ConnTimeout = timeoutMs,
                RecvTimeout = timeoutMs,
                SendTimeout = timeoutMs,
            };
            client.SetConnectionParams(host, LocalTsap, Encoding.ASCII.GetBytes(RemoteTsap));

            // TrySetResult keeps only the first PDU, and later ones are ignored. Continuations run
            // off the receiving thread.
            var answered = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            client.OnDataReceived = (pdu, length) =>
            {
                // The length is clamped to the buffer, so a length past its end cannot throw.
                answered.TrySetResult(pdu.AsSpan(0, Math.Min(length, pdu.Length)).ToArray());
            };

            int code = client.Connect();
            // Refusal codes are checked before the general nonzero test, which would hide them.
            if (code == IsoConnectRefused || code == IsoInvalidPdu)
            {
                return S7NameProbeAnswer.IsoRefused;
            }

            if (code != 0)
            {
                // Only a receive timeout or a receive failure counts as IsoSilent. Any other code
                // returns the enum's default value.
                return code is TcpReceiveTimeout or TcpDataReceive
                    ? S7NameProbeAnswer.IsoSilent
                    : default;
            }

            try
            {
                client.Send(InitSslRequest());
                // After the send, the same timeout applies again. Result is read only after Wait
                // has returned true.
                return answered.Task.Wait(timeoutMs) ? Read(answered.Task.Result) : S7NameProbeAnswer.InitSslUnanswered;
            }
            finally
            {
                // Runs even when Send throws, and that exception still reaches the caller.
                client.Disconnect();
            }
        }

        /// <summary>
        /// The InitSSL request, built from the framework's own encoders: opcode Request, a reserved word,
        /// function InitSSL (<c>0x05B3</c>), a reserved word, sequence number 1, session id <c>0x120</c>,
        /// transport flags <c>0x30</c> and a closing 0, framed by the protocol id and version 1 and ended by
        /// a trailer of length 0.
        /// </summary>
        internal static byte[] InitSslRequest()
        {
            using var packet = new MemoryStream();
            EncodeByte(packet, Opcode.Request);
            EncodeUInt16(packet, 0);
            EncodeUInt16(packet, InitSslFunction);
            EncodeUInt16(packet, 0);
            EncodeUInt16(packet, 1);
            // 288 is the session id 0x120.
            EncodeUInt32(packet, 288);
            EncodeByte(packet, 0x30);
            EncodeUInt32(packet, 0);

            byte[] body = packet.ToArray();

            using var framed = new MemoryStream();
            EncodeByte(framed, S7CommPlusProtocolId);
            EncodeByte(framed, 1);     // version 1
            // The length field counts only the body, without the four header bytes or the trailer.
            EncodeUInt16(framed, (ushort)body.Length);
            framed.Write(body);
            EncodeByte(framed, S7CommPlusProtocolId);
            EncodeByte(framed, 1);     // version 1 again
            EncodeUInt16(framed, 0);   // payload length 0 ends the telegram

            return framed.ToArray();
        }

        /// <summary>
        /// What the CPU answered, read with the framework's own decoders: the telegram must be a response
        /// to InitSSL, then error 0 is an access the driver would complete and another error is the CPU's
        /// refusal.
        /// </summary>
        internal static S7NameProbeAnswer Read(byte[] answer)
        {
            // Fewer than four bytes cannot hold the protocol id, version and length that Read
            // skips.
            if (answer.Length < 4 || answer[0] != S7CommPlusProtocolId)
            {
                return S7NameProbeAnswer.NotS7CommPlus;
            }

            try
            {
                // Skips the four-byte header InitSslRequest writes: id, version and the 16-bit
                // length.
                using var stream = new MemoryStream(answer, 4, answer.Length - 4);
                // These reads follow the request's order: opcode, reserved word, function,
                // reserved word.
                DecodeByte(stream, out byte opcode);
                DecodeUInt16(stream, out _);
                DecodeUInt16(stream, out ushort function);
                DecodeUInt16(stream, out _);

                if (opcode != Opcode.Response || function != InitSslFunction)
                {
                    return S7NameProbeAnswer.NotS7CommPlus;
                }

                // Skips the sequence number and the transport flags, then reads the error as a
                // VLQ.
                DecodeUInt16(stream, out _);
                DecodeByte(stream, out _);
                DecodeUInt64Vlq(stream, out ulong error);

                return error == 0 ? S7NameProbeAnswer.InitSslAccepted : S7NameProbeAnswer.InitSslRefused;
            }
            catch (Exception)
            {
                // Any decoder exception, such as one from a truncated answer, counts as not
                // S7CommPlus.
                return S7NameProbeAnswer.NotS7CommPlus;
            }
        }
    }
}
