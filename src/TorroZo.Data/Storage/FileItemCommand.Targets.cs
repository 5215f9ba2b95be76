/*
 * Links a set of file items to a target by updating the FileItems_Targets associations.
 */
using TorroZo.Common.Storage;

namespace TorroZo.Data.Storage;

public static partial class FileItemCommand
{
    private static async Task<bool> UpdateFileItemTargetAssociationsAsync(FileItemCollection mediaFiles, long targetId,
            DbCentre existingDb = null)
    {
        // A null collection makes the lifted comparison false, so the method returns false. An
        // empty collection still passes and is handed on.
        if (mediaFiles?.Count >= 0 && targetId > 0)
        {
            return await UpdateFileItemRecordAssociationsAsync(mediaFiles, "FileItems_Targets", "TargetId", targetId,
                                                               existingDb);
        }

        return false;
    }
}
