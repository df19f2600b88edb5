// Stand-in for the data elements of the outside CCIParser library that no registry serves: a
// layout's bytes, built from constants and named data fields.
using System;
using System.Collections.Generic;
using System.Linq;
using ChipEncoding;

namespace CCIParser.Data
{
    public enum DataElementFormat
    {
        Ascii,
        Hex
    }

    /// <summary>
    /// A constant (hex) or a field (context and name) placed at Offset. A field's text is taken as
    /// ASCII or as hex. A Length above zero cuts the value or pads it with zeros to that length.
    /// </summary>
    public class DataElement
    {
        public int Offset { get; set; }
        public int Length { get; set; }
        public string Constant { get; set; }
        public Context Context { get; set; }
        public string Name { get; set; }
        public DataElementFormat Format { get; set; }

        public byte[] Resolve(IDataContext dataContext)
        {
            var bytes = Name == null ? Constant.HexStringToByteArray() : ToBytes(dataContext.GetValue(Context, Name));
            return Length > 0 ? bytes.Concat(new byte[Math.Max(0, Length - bytes.Length)]).Take(Length).ToArray() : bytes;
        }

        /// <summary>
        /// The value as a number: ASCII field text is decimal, a constant or hex field is hex.
        /// </summary>
        public int ResolveInt(IDataContext dataContext)
        {
            if (Name == null)
            {
                return Convert.ToInt32(Constant, 16);
            }

            var text = dataContext.GetValue(Context, Name);
            return Format == DataElementFormat.Ascii ? int.Parse(text) : Convert.ToInt32(text, 16);
        }

        private byte[] ToBytes(string text)
        {
            return Format == DataElementFormat.Ascii ? System.Text.Encoding.ASCII.GetBytes(text) : text.HexStringToByteArray();
        }
    }

    public class DataElementCollection : List<DataElement>
    {
        /// <summary>
        /// One segment per element whose value is not empty.
        /// </summary>
        public SegmentedData Resolve(IDataContext dataContext)
        {
            return new SegmentedData(this
                .Select(element => new DataSegment(element.Offset, element.Resolve(dataContext)))
                .Where(segment => segment.Data.Length > 0)
                .ToList());
        }
    }

    public class DataSegment
    {
        public int Offset { get; }
        public byte[] Data { get; }

        public DataSegment(int offset, byte[] data)
        {
            Offset = offset;
            Data = data;
        }
    }

    public class SegmentedData
    {
        public IEnumerable<DataSegment> Segments { get; }

        /// <summary>
        /// The end of the last segment, counted from offset 0.
        /// </summary>
        public int Length { get; }

        public SegmentedData(IList<DataSegment> segments)
        {
            Segments = segments;
            Length = segments.Select(segment => segment.Offset + segment.Data.Length).DefaultIfEmpty(0).Max();
        }

        /// <summary>
        /// Every segment lands at its offset in one array of Length bytes, zeros in between.
        /// </summary>
        public byte[] ToByteArray(bool fillGaps = true)
        {
            var result = new byte[Length];
            foreach (var segment in Segments)
            {
                Array.Copy(segment.Data, 0, result, segment.Offset, segment.Data.Length);
            }

            return result;
        }
    }
}
