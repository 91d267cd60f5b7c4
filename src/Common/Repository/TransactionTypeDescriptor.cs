using System.Collections.Generic;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace Microsoft.Dynamics.ProjectService.Common.Repository
{
    /// <summary>
    /// A transaction type as estimate lines and actuals record it: the msdyn_transactiontype option
    /// (192350000 Cost, 192350005 Unbilled Sales) together with the msdyn_transactionclass option
    /// (192350000 Time, 192350001 Expense).
    /// </summary>
    public class TransactionTypeDescriptor
    {
        private const string TypeAttribute = "msdyn_transactiontype";
        private const string ClassAttribute = "msdyn_transactionclass";
        private const int CostType = 192350000;
        private const int UnbilledSalesType = 192350005;
        private const int TimeClass = 192350000;
        private const int ExpenseClass = 192350001;

        public static readonly TransactionTypeDescriptor Time = new TransactionTypeDescriptor(CostType, TimeClass);
        public static readonly TransactionTypeDescriptor UnbilledSalesTime = new TransactionTypeDescriptor(UnbilledSalesType, TimeClass);
        public static readonly TransactionTypeDescriptor Expense = new TransactionTypeDescriptor(CostType, ExpenseClass);

        private readonly int transactionType;
        private readonly int transactionClass;

        private TransactionTypeDescriptor(int transactionType, int transactionClass)
        {
            this.transactionType = transactionType;
            this.transactionClass = transactionClass;
        }

        /// <summary>
        /// True when the line has this type and class.
        /// </summary>
        public bool IsDescribingTransactionTypeOf(crm.EstimateLine estimateLine)
        {
            var lineClass = estimateLine.GetAttributeValue<OptionSetValue>(ClassAttribute);
            return estimateLine.msdyn_transactiontype != null && estimateLine.msdyn_transactiontype.Value == transactionType
                && lineClass != null && lineClass.Value == transactionClass;
        }

        /// <summary>
        /// An Or filter with one And filter (type and class) per given transaction type.
        /// </summary>
        public static FilterExpression GetFilterExpressionForInclusionOfTransactionTypes(IEnumerable<TransactionTypeDescriptor> transactionTypes)
        {
            var filter = new FilterExpression(LogicalOperator.Or);
            foreach (var descriptor in transactionTypes)
            {
                var typeFilter = new FilterExpression(LogicalOperator.And);
                typeFilter.AddCondition(TypeAttribute, ConditionOperator.Equal, descriptor.transactionType);
                typeFilter.AddCondition(ClassAttribute, ConditionOperator.Equal, descriptor.transactionClass);
                filter.AddFilter(typeFilter);
            }
            return filter;
        }
    }
}
