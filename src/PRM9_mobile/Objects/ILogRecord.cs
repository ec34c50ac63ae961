/*
 * Contract for a log record that reads itself from a byte buffer, writes itself back within a size
 * limit, and exposes a JSON view.
 */
using static PRM9_mobile.Objects.PRM9LogDecode;
using System;
using UtilsLib;

namespace PRM9_mobile.Objects
{
    public interface ILogRecord
    {
        RecType Type { get; }
        int Size { get; }
        uint Init(ByteBuffer buffer, uint hours);
        bool Write(ByteBuffer buffer, uint sizeLimit);
        JsonLParser.JsonValue JsonValue { get; }
    }
}
