// Stand-in for the report engine's shared types: only the export format that the callers name.
namespace CrystalDecisions.Shared
{
    public enum ExportFormatType
    {
        PortableDocFormat
    }
}
