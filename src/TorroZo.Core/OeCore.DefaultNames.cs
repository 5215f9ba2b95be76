using System.Text.RegularExpressions;
using TorroZo.Common.Sales;

namespace TorroZo;

public partial class OeCore
{
    // The names the platform gives to what it creates by itself.
    public static class DefaultNames
    {
        public static class Sales
        {
            // "InStore" -> "In store"
            public static string DefaultSalesChannelName(SalesChannelType channelType)
            {
                var words = Regex.Replace(channelType.ToString(), "(?<=[a-z])(?=[A-Z])", " ");
                return words[..1] + words[1..].ToLowerInvariant();
            }
        }
    }
}
