using System;

namespace Welsaria.Peldenor.Core.Library
{
    /// <summary>
    /// Raised by the library parsers with the file name, and the line and column reported by
    /// IXmlLineInfo where reading failed.
    /// </summary>
    [Serializable]
    public class XMLReaderException : Exception
    {
        private string File { get; set; }
        private int Row { get; set; }
        private int Col { get; set; }
        private Exception TheInnerException { get; set; }

        public XMLReaderException(string file, int row, int col, Exception innerException)
        {
            this.File = file;
            this.Row = row;
            this.Col = col;
            this.TheInnerException = innerException;
        }

        /// <summary>
        /// A null inner exception leaves the text after "innerException" empty.
        /// </summary>
        public override string ToString()
        {
            return "File '" + File + "' line " + Row.ToString() + " col " + Col.ToString() + ", innerException " + TheInnerException?.ToString();
        }
    }
}
