/*
 * Recursively deletes a directory if present; an absent path succeeds, and exceptions come back as
 * a failed Result.
 */
using FunctionalProgramming;
using ProjectBuilding.Application;

namespace ProjectBuilding.Infrastructure.Details;

internal class DeleteDirectory : IDeleteDirectory
{
    public Result<Unit> Delete(string path)
    {
        return Prelude.TryCatch(() =>
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        });
    }
}
