/*
 * Reports a user action's outcome and the user id; contact, customer and user are optional, and
 * Customer is set only after construction.
 */
using TorroZo.Common.Customers;

namespace TorroZo.Common.Users;

public class UserActionResult(
    UserActionResultDescriber result,
    long userId,
    long contactId = 0,
    long customerId = 0,
    TorroZoUser user = null)
{
    public UserActionResultDescriber Result { get; set; } = result;
    public long UserId { get; set; } = userId;
    public long ContactId { get; set; } = contactId;
    public long CustomerId { get; set; } = customerId;
    public TorroZoUser User { get; set; } = user;
    public Customer Customer { get; set; }
}

public enum UserActionResultDescriber
{
    /// <summary>
    /// Error is the first member, so a describer left at its default reads Error.
    /// </summary>
    Error,
    Success,
    DuplicateUsernameFailed,
    DuplicateEmailFailed
}
