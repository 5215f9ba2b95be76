namespace TorroZo.Common.Payments.Paypal;

// The settings (JSON) of a PayPal payment solution.
public class PaypalWebApiConfigData
{
    public string Secret { get; set; }
}
