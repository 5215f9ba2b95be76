namespace TorroZo.Common.Payments.Stripe;

// The settings (JSON) of a Stripe payment solution.
public class StripeConfigData
{
    public string PublishableKey { get; set; }

    public string SecretKey { get; set; }

    public string TestSecretKey { get; set; }
}
