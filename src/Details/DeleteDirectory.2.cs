using FunctionalProgramming;
using System.IO;

namespace ProjectBuilding.Infrastructure.Details;

internal class DeleteDirectory : Application.IDeleteDirectory
{
    /// <summary>
    /// Deletes recursively; a missing folder is success, and any exception comes back as a failed
    /// result instead of being thrown.
    /// </summary>
    public Result<Unit> Delete(string path) => Prelude.TryCatch(() =>
    {
        if (Directory.Exists(path))
        {
            Directory.Delete(path, true);
        }
    });
}
