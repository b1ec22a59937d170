/*
 * MakeFileData turns IZipFile inputs into IFileData. Zip, ZipToCloud or ZipToCloudAsync consume
 * that data under a zipKey, and DeleteZip also takes a zipKey.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PELSATRA.Nucleus.Utilities;

public interface IZipper
{
    void DeleteZip(string zipKey);

    IEnumerable<IFileData> MakeFileData(IEnumerable<IZipFile> files);

    void Zip(string zipKey, IEnumerable<IFileData> fileData);

    Task ZipToCloudAsync(string zipKey, IEnumerable<IFileData> fileData);

    void ZipToCloud(string zipKey, IEnumerable<IFileData> fileData);
}
