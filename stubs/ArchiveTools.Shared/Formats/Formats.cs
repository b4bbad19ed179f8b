// Stands in for the maker's shared library ArchiveTools.Shared (not served by any registry).
// The tool imports these namespaces but uses nothing in them; this type only makes them exist.
namespace ArchiveTools.Shared.Formats
{
    internal static class Namespace;
}
