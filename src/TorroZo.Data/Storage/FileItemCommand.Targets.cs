using TorroZo.Common.Storage;

namespace TorroZo.Data.Storage;

public static partial class FileItemCommand
{
    private static async Task<bool> UpdateFileItemTargetAssociationsAsync(FileItemCollection mediaFiles, long targetId,
            DbCentre existingDb = null)
    {
        if (mediaFiles?.Count >= 0 && targetId > 0)
        {
            return true;
        }

        return false;
    }
}
