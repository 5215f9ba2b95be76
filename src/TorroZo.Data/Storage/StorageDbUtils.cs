/*
 * Declares StorageDbUtils, an empty class in the storage data namespace.
 */
namespace TorroZo.Data.Storage;

public class StorageDbUtils
{
}
