/*
 * Holds the bounds, step and value format of a range-type parameter and reads or writes them as
 * XML attributes using invariant-culture numbers.
 */
using System.Globalization;
using System.Xml;

namespace Welsaria.Peldenor.Core.Library.ParameterTypes
{
    public class RangeParameter
    {
        public DataFormat Format { get; set; }
        public double Min { get; set; }
        public double Max { get; set; }
        public double Step { get; set; }

        /// <summary>
        /// Defaults are integer format, 0 to 255, step 1. Read overrides min and max, and also
        /// format and step when present.
        /// </summary>
        public RangeParameter()
        {
            Format = DataFormat.Integer;
            Min = 0;
            Max = 255;
            Step = 1;
        }

        internal void Clone(RangeParameter source)
        {
            Format = source.Format;
            Min = source.Min;
            Max = source.Max;
            Step = source.Step;
        }

        #region Read/Write

        private const string AT_FORMAT = "format";
        private const string AT_MIN = "min";
        private const string AT_MAX = "max";
        private const string AT_STEP = "step";

        private const string FMT_INTEGER = "integer";
        private const string FMT_FLOAT = "float";
        private const string FMT_STRING = "string";
        internal void Read(XmlReader reader)
        {
            using (reader)
            {
                reader.MoveToContent();

                // A missing or unrecognized format leaves Format at its current value.
                switch (reader.GetAttribute(AT_FORMAT))
                {
                    case FMT_INTEGER:
                        Format = DataFormat.Integer;
                        break;
                    case FMT_FLOAT:
                        Format = DataFormat.Float;
                        break;
                    case FMT_STRING:
                        Format = DataFormat.String;
                        break;
                }

                // Invariant parsing means "2.5" reads as 2.5 under any culture. Min and max are
                // required, and a missing one throws.
                Min = double.Parse(reader.GetAttribute(AT_MIN), NumberFormatInfo.InvariantInfo);
                Max = double.Parse(reader.GetAttribute(AT_MAX), NumberFormatInfo.InvariantInfo);
                // Without a step attribute Step keeps its current value, 1 for a fresh instance.
                if (reader.GetAttribute(AT_STEP) != null)
                    Step = double.Parse(reader.GetAttribute(AT_STEP), NumberFormatInfo.InvariantInfo);
            }
        }

        internal void Write(XmlWriter writer, bool export)
        {
            // A Format not listed writes no format attribute, which Read then leaves at its
            // default.
            switch (this.Format)
            {
                case DataFormat.Integer:
                    writer.WriteAttributeString(AT_FORMAT, FMT_INTEGER);
                    break;
                case DataFormat.Float:
                    writer.WriteAttributeString(AT_FORMAT, FMT_FLOAT);
                    break;
                case DataFormat.String:
                    writer.WriteAttributeString(AT_FORMAT, FMT_STRING);
                    break;
            }

            writer.WriteAttributeString(AT_MIN, Min.ToString(NumberFormatInfo.InvariantInfo));
            writer.WriteAttributeString(AT_MAX, Max.ToString(NumberFormatInfo.InvariantInfo));
            // Step is always written, even the default 1.
            writer.WriteAttributeString(AT_STEP, Step.ToString(NumberFormatInfo.InvariantInfo));
        }

        #endregion
    }
}
