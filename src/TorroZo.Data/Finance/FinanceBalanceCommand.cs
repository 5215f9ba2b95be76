/*
 * Declares an empty finance balance class with only a default constructor.
 */
namespace TorroZo.Data.Finance
{
    public class FinanceBalanceCommand
    {
        public FinanceBalanceCommand()
        {
        }
    }
}
