namespace TorroZo.Common.Messaging;

public class MailAccount : BaseEntity
{
    public long OwnerAccountId { get; set; }
    public long? OwnerUserId { get; set; }
    public long? SharedUserId { get; set; }
    public long AssociatedDomainId { get; set; }
    public bool IsExternalAccount { get; set; }
    public long? IntegratedMailAccountUserId { get; set; }
    public DateTime? LastSpamReportSentOnUtc { get; set; }

    // The index id of the mail accounts that a user of an account may use.
    public static string GetAuthorizedMailAccounts(long accountId, long userId) =>
        $"authorizedmailaccounts_{accountId}_{userId}";
}

public class MailAccountCollection : BaseEntityCollection<MailAccount>
{
}
