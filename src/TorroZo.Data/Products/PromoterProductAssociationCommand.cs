/*
 * Moves a promoter's product association between pending and imported approval states.
 * ApproveAsync hands its status update as a callback to ProductSourcingCommand.ImportProductAsync,
 * which supplies the database handle it writes through. DisapproveAsync opens its own DbCentre and
 * transaction, loads the row by id and resets it to pending.
 */
using TorroZo.Common.Products;
using TorroZo.Common.Sales;

namespace TorroZo.Data.Products;

public class PromoterProductAssociationCommand
{
    public static async Task<bool> ApproveAsync(PromoterProductAssociation association,
        ProductSourcingImportParam param)
    {
        return await ProductSourcingCommand.ImportProductAsync(param, async (db) =>
            {
                if (association is null)
                {
                    return false;
                }

                // A null status counts as PENDING, so only an association already IMPORTED is
                // refused, and a repeated approval reports false.
                if ((association.ApprovalStatus ?? PromoterProductApprovalStatus.PENDING) == PromoterProductApprovalStatus.IMPORTED)
                {
                    return false;
                }

                association.ApprovalStatus = PromoterProductApprovalStatus.IMPORTED;
                association.ApprovedOnUtc = DateTime.UtcNow;
                // The category chosen in the import parameters is stored on the association along
                // with the new status and approval time.
                association.PromoterProductCategoryId = param.ProductCategoryId;
                return await db.PromoterProductAssociations
                    .Update(association, "id=@Id")
                    .AddParams(new { association.Id })
                    .ExecuteAsync() > 0;
            }
        );
    }

    public static async Task<bool> DisapproveAsync(long productPromotingId)
    {
        using DbCentre db = new();
        using var transaction = await db.GetDbTransactionAsync();
        try
        {
            var association = await db.PromoterProductAssociations.Query(condition: "Id = @Id")
                .Params(new { Id = productPromotingId })
                .FetchAsync();
            if (association is null)
            {
                return false;
            }

            // A row that is already pending returns true without a write, so disapproving twice
            // still reports success.
            if (association.ApprovalStatus == PromoterProductApprovalStatus.PENDING)
            {
                return true;
            }

            association.ApprovalStatus = PromoterProductApprovalStatus.PENDING;
            var updated = await db.PromoterProductAssociations.Update(association, "id=@Id")
                .AddParams(new { association.Id })
                .ExecuteAsync() > 0;

            // The commit happens only when the update touched a row; with zero rows no commit is
            // issued and false is returned.
            if (updated)
            {
                transaction.Commit();
            }

            return updated;
        }
        catch (Exception e)
        {
            // Any exception is logged and rolled back, then control falls through to the final
            // false.
            OeCore.LogError(OeCore.Presets.LogEventIds.Database.UpdateError, e, e.Message);
            transaction.Rollback();
        }

        return false;
    }
}
