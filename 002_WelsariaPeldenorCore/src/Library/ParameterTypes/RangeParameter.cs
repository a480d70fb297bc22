/*
 * Describes a range-type parameter: its data format and its numeric bounds and step, stored as XML
 * attributes. Read maps the format string to DataFormat and parses the numbers with the invariant
 * culture. Write maps them back the same way, so a value such as 0.5 round-trips as 0.5 whatever
 * the machine's locale.
 */
using System;
using System.Globalization;
using System.Xml;

namespace Welsaria.Peldenor.Core.Library.ParameterTypes
{
    public class RangeParameter
    {
        private const string AT_FORMAT = "format";
        private const string AT_MIN = "min";
        private const string AT_MAX = "max";
        private const string AT_STEP = "step";
        private const string FMT_INTEGER = "integer";
        private const string FMT_FLOAT = "float";
        private const string FMT_STRING = "string";
        private const string FMT_IPADDRESS = "ip";
        private const string FMT_IMAGE = "image";
        private const string FMT_ZIGBEE_DECIMAL2 = "zigbee-decimal2";
        private const string FMT_ZIGBEE_ILLUMINANCE = "zigbee-illuminance";

        public DataFormat Format { get; set; }

        public double Min { get; set; }

        public double Max { get; set; }

        public double Step { get; set; }

        /// <summary>
        /// These defaults apply wherever Read finds no value: Integer format from 0 to 255 in steps
        /// of 1.
        /// </summary>
        public RangeParameter()
        {
            Format = DataFormat.Integer;
            Min = 0d;
            Max = 255d;
            Step = 1d;
        }

        internal void Clone(RangeParameter source)
        {
            Format = source.Format;
            Min = source.Min;
            Max = source.Max;
            Step = source.Step;
        }

        internal void Read(XmlReader reader)
        {
            using (reader)
            {
                reader.MoveToContent();

                // A missing or unrecognized format leaves Format unchanged, which is Integer for a
                // new instance.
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
                    case FMT_IPADDRESS:
                        Format = DataFormat.IpAddress;
                        break;
                    case FMT_IMAGE:
                        Format = DataFormat.Image;
                        break;
                    case FMT_ZIGBEE_DECIMAL2:
                        Format = DataFormat.ZigbeeDecimal2;
                        break;
                    case FMT_ZIGBEE_ILLUMINANCE:
                        Format = DataFormat.ZigbeeIlluminance;
                        break;                            
                }

                // min and max are required: double.Parse throws on a missing attribute or on
                // non-numeric text.
                Min = double.Parse(reader.GetAttribute(AT_MIN), NumberFormatInfo.InvariantInfo);
                Max = double.Parse(reader.GetAttribute(AT_MAX), NumberFormatInfo.InvariantInfo);
                // step is optional; without it, Step keeps its previous value, 1 by default.
                if (reader.GetAttribute(AT_STEP) != null)
                {
                    Step = double.Parse(reader.GetAttribute(AT_STEP), NumberFormatInfo.InvariantInfo);
                }
            }
        }

        internal void Write(XmlWriter writer, bool export)
        {
            // A Format outside the listed cases writes no format attribute, and Read would then
            // keep Integer for a new instance.
            switch (Format)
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
                case DataFormat.IpAddress:
                    writer.WriteAttributeString(AT_FORMAT, FMT_IPADDRESS);
                    break;
                case DataFormat.Image:
                    writer.WriteAttributeString(AT_FORMAT, FMT_IMAGE);
                    break;
                case DataFormat.ZigbeeDecimal2:
                    writer.WriteAttributeString(AT_FORMAT, FMT_ZIGBEE_DECIMAL2);
                    break;  
                case DataFormat.ZigbeeIlluminance:
                    writer.WriteAttributeString(AT_FORMAT, FMT_ZIGBEE_ILLUMINANCE);
                    break;                    
            }

            writer.WriteAttributeString(AT_MIN, Min.ToString(NumberFormatInfo.InvariantInfo));
            writer.WriteAttributeString(AT_MAX, Max.ToString(NumberFormatInfo.InvariantInfo));
            // Step is always written, so a document read without a step attribute gains step="1"
            // when saved.
            writer.WriteAttributeString(AT_STEP, Step.ToString(NumberFormatInfo.InvariantInfo));
        }
    }
}
