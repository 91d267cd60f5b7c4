using Microsoft.Xrm.Sdk;

namespace Microsoft.Dynamics.ProjectService.Common.Extensions
{
    /// <summary>
    /// Arithmetic on Money.
    /// </summary>
    public static class MoneyExtensions
    {
        /// <summary>
        /// The sum of both amounts, as a new Money; neither operand changes.
        /// </summary>
        public static Money Add(this Money money, Money other)
        {
            return new Money(money.Value + other.Value);
        }
    }
}
