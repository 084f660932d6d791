using System.Collections.Generic;
using System.Web;

namespace TrackIt.Application.Web.Base.Models.Report
{
    /// <summary>
    /// The properties of one record, in print order.
    /// </summary>
    public class PrintRecordData : List<PrintRecordProperty>
    {
        public PrintRecordData(int id)
        {
            Id = id;
        }

        public int Id { get; private set; }
    }

    /// <summary>
    /// One labelled value of a printed record, HTML-encoded as asked, with line breaks as
    /// &lt;br/&gt; when tagifyNewLine is set. A null value prints as empty text.
    /// </summary>
    public class PrintRecordProperty
    {
        public PrintRecordProperty(string id, string name, string value, bool encodeName, bool encodeValue, bool tagifyNewLine)
        {
            Id = id;
            Name = encodeName ? HttpUtility.HtmlEncode(name) : name;
            Value = encodeValue ? HttpUtility.HtmlEncode(value ?? string.Empty) : value ?? string.Empty;
            if (tagifyNewLine)
            {
                Value = Value.Replace("\r\n", "<br/>").Replace("\n", "<br/>");
            }
        }

        public string Id { get; private set; }
        public string Name { get; private set; }
        public string Value { get; private set; }
    }
}
