/*
 * Holds the device's calibration set: six two-point input calibrations plus six LED levels, each
 * with a flags word that marks it valid or not. PRM9Calib moves the whole set to and from JSON by
 * named keys. It also reads and writes a little-endian binary block that starts with a fixed stamp
 * and ends with a CRC32 over everything before it. Each record writes its flags first and then its
 * own data, and reads them back in the same order, so the field order defines the binary format.
 * Reading binary overwrites the current values in place and reports whether the stamp and checksum
 * matched.
 */
using System;
using UtilsLib;

namespace QUANETIX.Objects
{
    /// <summary>
    /// Used for storage of the calibration information prom the PRM-9
    /// </summary>
    public class PRM9Calib
    {
        /// <summary>
        /// Both constants hold the same value; reads compare against STAMP only.
        /// </summary>
        public const uint STAMP_V1 = 75072300u;
        public const uint STAMP = STAMP_V1;

        /// <summary>
        /// The order of these fields matches the binary and JSON order used below.
        /// </summary>
        [ValueInfo] public PRM9CalibInput calibAinV = new PRM9CalibInput();
        [ValueInfo] public PRM9CalibInput calibAinI = new PRM9CalibInput();
        [ValueInfo] public PRM9CalibInput calibI1 = new PRM9CalibInput();
        [ValueInfo] public PRM9CalibInput calibI2 = new PRM9CalibInput();
        [ValueInfo] public PRM9CalibInput calibVIn = new PRM9CalibInput();
        [ValueInfo] public PRM9CalibInput calibDAC = new PRM9CalibInput();
        [ValueInfo] public PRM9CalibLeds calibLeds = new PRM9CalibLeds();

        public JsonLParser.JsonValue ToJson()
        {
            // Each record writes into a new JsonValue stored under a key named after its field.
            JsonLParser.JsonValue result = JsonLParser.JsonValue.CreateObject();

            JsonLParser.JsonValue item = new JsonLParser.JsonValue();
            this.calibAinV.WriteJson(item);
            result["calibAinV"] = item;

            item = new JsonLParser.JsonValue();
            this.calibAinI.WriteJson(item);
            result["calibAinI"] = item;

            item = new JsonLParser.JsonValue();
            this.calibI1.WriteJson(item);
            result["calibI1"] = item;

            item = new JsonLParser.JsonValue();
            this.calibI2.WriteJson(item);
            result["calibI2"] = item;

            item = new JsonLParser.JsonValue();
            this.calibVIn.WriteJson(item);
            result["calibVIn"] = item;

            item = new JsonLParser.JsonValue();
            this.calibDAC.WriteJson(item);
            result["calibDAC"] = item;

            item = new JsonLParser.JsonValue();
            this.calibLeds.WriteJson(item);
            result["calibLeds"] = item;

            return result;
        }

        public static PRM9Calib FromJson(JsonLParser.JsonValue value)
        {
            // Starts from defaults, then each record reads its own sub-object under the same keys
            // that ToJson writes.
            PRM9Calib calib = new PRM9Calib();
            calib.calibAinV.ReadJson(JsonLParser.JsonValue.Get(value, "calibAinV"));
            calib.calibAinI.ReadJson(JsonLParser.JsonValue.Get(value, "calibAinI"));
            calib.calibI1.ReadJson(JsonLParser.JsonValue.Get(value, "calibI1"));
            calib.calibI2.ReadJson(JsonLParser.JsonValue.Get(value, "calibI2"));
            calib.calibVIn.ReadJson(JsonLParser.JsonValue.Get(value, "calibVIn"));
            calib.calibDAC.ReadJson(JsonLParser.JsonValue.Get(value, "calibDAC"));
            calib.calibLeds.ReadJson(JsonLParser.JsonValue.Get(value, "calibLeds"));
            return calib;
        }

        public void WriteBinary(ByteBuffer buffer)
        {
            // Kept so the CRC covers only this block, even when the buffer already holds earlier
            // data.
            int startIndex = buffer.WriteIndex;
            buffer.Write_LE(STAMP);
            this.calibAinV.WriteBinary(buffer);
            this.calibAinI.WriteBinary(buffer);
            this.calibI1.WriteBinary(buffer);
            this.calibI2.WriteBinary(buffer);
            this.calibVIn.WriteBinary(buffer);
            this.calibDAC.WriteBinary(buffer);
            // Layout: a 4-byte stamp, then six inputs of 28 bytes each (4-byte flags plus two
            // points of three 4-byte floats), then the LEDs at 16 bytes (flags plus six 16-bit
            // values). That makes 188 bytes, then a 4-byte CRC, 192 in all.
            this.calibLeds.WriteBinary(buffer);

            int endIndex = buffer.WriteIndex;
            int size = (endIndex - startIndex);
            // CRC32 over the stamp and all records, with uint.MaxValue as the last argument;
            // ReadBinary computes it the same way.
            buffer.Write_LE(Crc32.Compute(buffer.GetInternalBuffer(), startIndex, size, uint.MaxValue));
        }

        public bool ReadBinary(ByteBuffer buffer)
        {
            int startIndex = buffer.ReadIndex;
            uint stamp = buffer.Read_UInt32_LE();
            // On a wrong stamp only 4 bytes have been consumed and no field has changed.
            if (stamp != STAMP)
                return false;
            this.calibAinV.ReadBinary(buffer);
            this.calibAinI.ReadBinary(buffer);
            this.calibI1.ReadBinary(buffer);
            this.calibI2.ReadBinary(buffer);
            this.calibVIn.ReadBinary(buffer);
            this.calibDAC.ReadBinary(buffer);
            this.calibLeds.ReadBinary(buffer);

            int endIndex = buffer.ReadIndex;
            int size = (endIndex - startIndex);
            // Recomputed over the bytes just read, from the stamp up to the stored CRC.
            uint crc = Crc32.Compute(buffer.GetInternalBuffer(), startIndex, size, uint.MaxValue);

            uint crcIn = buffer.Read_UInt32_LE();
            // When this returns false, the fields already hold the newly read, unverified values.
            return crc == crcIn;
        }
    }

    /// <summary>
    /// a PRM9 calibration record, common between all calibration structures
    /// </summary>
    public class PRM9CalibRecord
    {
        /// <summary>
        /// Calibration flags
        /// </summary>
        public uint flags;

        /// <summary>
        /// Determine if this calibration item is valid or not
        /// </summary>
        public virtual bool Valid => (flags != 0xFFFFFFFF);

        public virtual void WriteBinary(ByteBuffer buffer)
        {
            // Flags always come first, before any subclass data.
            buffer.Write_LE(flags);
        }

        public virtual void ReadBinary(ByteBuffer buffer)
        {
            flags = buffer.Read_UInt32_LE();
        }

        public virtual void WriteJson(JsonLParser.JsonValue result)
        {
            // Stored as a JSON number; 0xFFFFFFFF is exactly representable as a double, so it
            // round-trips.
            result["flags"] = new JsonLParser.JsonValue((double)flags);
        }

        public virtual void ReadJson(JsonLParser.JsonValue result)
        {
            // A missing flags key gives 0, which counts as valid.
            flags = (uint)JsonLParser.JsonValue.GetNumber(result, "flags", 0);
        }
    }

    /// <summary>
    /// A calibration built from two measured points, each pairing an applied input with the ADC
    /// reading and the reference voltage.
    /// </summary>
    public class PRM9CalibInput : PRM9CalibRecord
    {
        public PRM9CalibPoint point1 = new PRM9CalibPoint();
        public PRM9CalibPoint point2 = new PRM9CalibPoint();

        public PRM9CalibInput()
        {
        }

        /// <summary>
        /// Both points must be finite; otherwise flags become 0xFFFFFFFF, since (uint)-1 is that
        /// value, and the default NaN points are kept.
        /// </summary>
        public PRM9CalibInput(PRM9CalibPoint point1, PRM9CalibPoint point2)
        {
            bool Valid = (point1.Valid && point2.Valid);
            this.flags = (uint)(Valid ? 0 : -1);
            if (Valid)
            {
                // Stores the caller's objects themselves, so later changes to them show up here.
                this.point1 = point1;
                this.point2 = point2;
            }
        }

        /// <summary>
        /// Read-only views of the point fields, for display with the given formats and units.
        /// </summary>
        [ValueInfo(format = "G4")]
        public double point1_Input => point1.inputValue;

        [ValueInfo(format = "G4")]
        public double point1_AdcMeasured => point1.measuredValue;

        [ValueInfo(format = "G4", unit = "V")]
        public double point1_McuReference => point1.referenceVoltage;

        [ValueInfo(format = "G4")]
        public double point2_Input => point2.inputValue;

        [ValueInfo(format = "G4")]
        public double point2_AdcMeasured => point2.measuredValue;

        [ValueInfo(format = "G4", unit = "V")]
        public double point2_McuReference => point2.referenceVoltage;

        /// <summary>
        /// Flags, then point1, then point2; ReadBinary mirrors this order.
        /// </summary>
        public override void WriteBinary(ByteBuffer buffer)
        {
            base.WriteBinary(buffer);
            this.point1.WriteBinary(buffer);
            this.point2.WriteBinary(buffer);
        }

        public override void ReadBinary(ByteBuffer buffer)
        {
            base.ReadBinary(buffer);
            this.point1.ReadBinary(buffer);
            this.point2.ReadBinary(buffer);
        }

        public override void WriteJson(JsonLParser.JsonValue result)
        {
            base.WriteJson(result);
            result["point1"] = this.point1.ToJson();
            result["point2"] = this.point2.ToJson();
        }

        public override void ReadJson(JsonLParser.JsonValue result)
        {
            base.ReadJson(result);
            this.point1.ReadJson(JsonLParser.JsonValue.Get(result, "point1"));
            this.point2.ReadJson(JsonLParser.JsonValue.Get(result, "point2"));
        }
    }
    /// <summary>
    /// A calibration point consists of the input value used to measured the PRM9 ADC input,
    /// the value of the ADC input at the time of the measurement, and finally the voltage reference
    /// of the ADC.  Given two of these, the calibration can then be calculated
    /// </summary>
    public class PRM9CalibPoint
    {
        /// <summary>
        /// NaN by default, so a new point is not Valid until all three values are set.
        /// </summary>
        [ValueInfo(format = "G4")] public double inputValue = double.NaN;
        [ValueInfo(format = "G4")] public double measuredValue = double.NaN;
        [ValueInfo(format = "G4")] public double referenceVoltage = double.NaN;

        public bool Valid
        {
            get
            {
                if (double.IsNaN(inputValue) || double.IsInfinity(inputValue))
                    return false;
                if (double.IsNaN(measuredValue) || double.IsInfinity(measuredValue))
                    return false;
                if (double.IsNaN(referenceVoltage) || double.IsInfinity(referenceVoltage))
                    return false;
                return true;
            }
        }

        /// <summary>
        /// Narrowed to float, so each value takes 4 bytes and keeps only single precision.
        /// </summary>
        public void WriteBinary(ByteBuffer buffer)
        {
            buffer.Write_LE((float)inputValue);
            buffer.Write_LE((float)measuredValue);
            buffer.Write_LE((float)referenceVoltage);
        }

        public void ReadBinary(ByteBuffer buffer)
        {
            inputValue = buffer.Read_Single_LE();
            measuredValue = buffer.Read_Single_LE();
            referenceVoltage = buffer.Read_Single_LE();
        }

        public JsonLParser.JsonValue ToJson()
        {
            return JsonLParser.JsonValue.CreateObject(new object[] { "inputValue", inputValue, "measuredValue", measuredValue, "referenceVoltage", referenceVoltage });
        }

        public void ReadJson(JsonLParser.JsonValue result)
        {
            inputValue = JsonLParser.JsonValue.GetNumber(result, "inputValue", 0);
            measuredValue = JsonLParser.JsonValue.GetNumber(result, "measuredValue", 0);
            // Missing keys give 0 for the input and measured values and 3.3 for the reference.
            referenceVoltage = JsonLParser.JsonValue.GetNumber(result, "referenceVoltage", 3.3);
        }

        public PRM9CalibPoint Copy()
        {
            // Copied by a JSON round trip, so the copy shares no object with this point.
            PRM9CalibPoint copy = new PRM9CalibPoint();
            copy.ReadJson(ToJson());
            return copy;
        }
    }

    /// <summary>
    /// the data for the leds which is read only
    /// </summary>
    public class PRM9CalibLeds : PRM9CalibRecord
    {
        /// <summary>
        /// Six levels held as fractions; Valid needs each one to lie between 0.005 and 1.0.
        /// </summary>
        public double[] led = new double[6];

        /// <summary>
        /// Shown scaled by 1000, so 0.5 displays as 500.
        /// </summary>
        [ValueInfo(format = "0")] public double led0 => 1000.0 * led[0];
        [ValueInfo(format = "0")] public double led1 => 1000.0 * led[1];
        [ValueInfo(format = "0")] public double led2 => 1000.0 * led[2];
        [ValueInfo(format = "0")] public double led3 => 1000.0 * led[3];
        [ValueInfo(format = "0")] public double led4 => 1000.0 * led[4];
        [ValueInfo(format = "0")] public double led5 => 1000.0 * led[5];

        public override bool Valid
        {
            get
            {
                for (int i = 0; i < led.Length; i++)
                {
                    if (double.IsNaN(led[i]) || double.IsInfinity(led[i]))
                        return false;
                    // Example: 0.004 fails, while 0.005 and 1.0 pass; the flags check runs only
                    // after all six levels pass.
                    if ((led[i] < 0.005) || (led[i] > 1.0))
                        return false;
                }

                return (flags != 0xFFFFFFFF);
            }
        }

        public override void WriteBinary(ByteBuffer buffer)
        {
            base.WriteBinary(buffer);
            for (int i = 0; i < led.Length; i++)
            {
                // Scaled to the 16-bit range; 0.5 gives 32767.5, which the cast truncates to
                // 32767.
                buffer.Write_LE((UInt16)(led[i] * 0xFFFF));
            }
        }

        public override void ReadBinary(ByteBuffer buffer)
        {
            base.ReadBinary(buffer);
            for (int i = 0; i < led.Length; i++)
            {
                // Reverses the scaling: 32767 reads back as about 0.499992, so a binary round trip
                // can shift a value slightly.
                led[i] = buffer.Read_UInt16_LE() / (double)0xFFFF;
            }
        }

        public override void WriteJson(JsonLParser.JsonValue result)
        {
            base.WriteJson(result);
            for (int i = 0; i < led.Length; i++)
            {
                result[$"led{i}"] = new JsonLParser.JsonValue(led[i]);
            }
        }

        public override void ReadJson(JsonLParser.JsonValue result)
        {
            base.ReadJson(result);
            for (int i = 0; i < led.Length; i++)
            {
                // Missing keys give 0, which makes Valid false.
                led[i] = JsonLParser.JsonValue.GetNumber(result, $"led{i}", 0);
            }
        }

        public PRM9CalibLeds Copy()
        {
            // Copies the flags and all six levels through JSON into a new array, so the copy is
            // independent of this one.
            JsonLParser.JsonValue json = JsonLParser.JsonValue.CreateObject();
            WriteJson(json);
            PRM9CalibLeds copy = new PRM9CalibLeds();
            copy.ReadJson(json);
            return copy;
        }
    }
}
