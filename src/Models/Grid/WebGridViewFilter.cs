namespace TrackIt.Application.Web.Base.Models.Grid
{
    /// <summary>
    /// A grid filter as the client and the store send it: type (numeric, boolean, date, string),
    /// field, comparison (eq, lt, gt, like, is null, ...), value, and the date it stands for.
    /// </summary>
    public class WebGridViewFilter
    {
        public string Type { get; set; }
        public string Field { get; set; }
        public string Comparison { get; set; }
        public string Value { get; set; }
        public object Context { get; set; }
    }

    /// <summary>
    /// A sorter as the client sends it.
    /// </summary>
    public class WebGridViewSorter
    {
        public string property { get; set; }
        public string direction { get; set; }
    }

    /// <summary>
    /// A grouper as the client sends it.
    /// </summary>
    public class WebGridViewGrouper
    {
        public string property { get; set; }
        public string direction { get; set; }
    }
}
