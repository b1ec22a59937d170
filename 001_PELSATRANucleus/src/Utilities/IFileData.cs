/*
 * Pairs a storage Key with a DesiredFilenameAndPath string for zipping.
 */
namespace PELSATRA.Nucleus.Utilities;

public interface IFileData
{
    string DesiredFilenameAndPath { get; set; }
    string Key { get; set; }
}
