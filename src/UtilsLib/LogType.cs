/*
 * Defines bit-flag log categories that combine into preset verbosity masks, and the interface a
 * log writer implements to accept, flush and close output.
 */
using System;
using System.Security.Cryptography;

namespace UtilsLib
{
    public enum LogType
    {
        Fatal = 1 << 0,
        Assert = 1 << 1,
        Exception = 1 << 2,
        Normal = 1 << 3,
        Error = 1 << 4,
        Verbose = 1 << 5,
        Detail = 1 << 6,

        CommunicationSend = 1 << 8,
        CommunicationReceive = 1 << 9,
        CommunicationError = 1 << 10,

        File = 1 << 11,
        Group1 = 1 << 12,
        Group2 = 1 << 13,
        Group3 = 1 << 14,
        Group4 = 1 << 15,

        /// <summary>
        /// The communication flags are already part of this mask, so the levels below repeat them
        /// without effect, and Level_Verbose adds only Verbose.
        /// </summary>
        Level_Normal = Fatal | Assert | Exception | Normal | Error | CommunicationSend | CommunicationReceive | CommunicationError | File,
        Level_Verbose = Level_Normal | CommunicationSend | CommunicationReceive | CommunicationError | Verbose,
        Level_Detailed = Level_Normal | CommunicationSend | CommunicationReceive | CommunicationError | Verbose | Detail,
        /// <summary>
        /// Sets all sixteen low bits, so every category above matches.
        /// </summary>
        Level_All = 0xFFFF,
        Level_None = 0,
    }

    public interface LogInterface
    {
        void Write(LogType type, string text);
        void Flush();
        void Close();
    }
}
