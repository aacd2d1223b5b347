/*
 * Writes a byte array to a file path, creating the parent directory when it does not exist. The
 * work runs inside TryCatch, and the returned task carries a Result of Unit.
 */
using FunctionalProgramming;
using ProjectBuilding.Application;
using static FunctionalProgramming.Prelude;

namespace ProjectBuilding.Infrastructure.Details;

internal class SaveFileToDirectory : ISaveFileToDirectory
{
    public Task<Result<Unit>> Save(string fileName, byte[] data)
    {
        return TryCatch(
            () =>
            {
                var directory = Path.GetDirectoryName(fileName);
                if (!Directory.Exists(directory))
                    Directory.CreateDirectory(directory);
                // FileMode.Create replaces any existing file, and FileShare.None keeps other
                // handles off the file while the bytes are copied. The memory and file streams are
                // each disposed by Using and UsingAsync after the copy.
                return new MemoryStream(data).Using(
                    async memory =>
                        await new FileStream(fileName,
                                             new FileStreamOptions { Mode   = FileMode.Create,
                                                                     Share  = FileShare.None,
                                                                     Access = FileAccess.Write,
                                                                     Options =
                                                                         FileOptions.Asynchronous
                                                                   })
                           .UsingAsync(async file => await memory.CopyToAsync(file))
                );
            });
    }
}
