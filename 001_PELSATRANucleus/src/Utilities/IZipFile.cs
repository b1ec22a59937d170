/*
 * Declares a contract requiring three readable and writable string properties on implementing
 * types.
 */
namespace PELSATRA.Nucleus.Utilities;

public interface IZipFile
{
    string Extension { get; set; }
    string Name { get; set; }
    string ObjectKey { get; set; }
}
