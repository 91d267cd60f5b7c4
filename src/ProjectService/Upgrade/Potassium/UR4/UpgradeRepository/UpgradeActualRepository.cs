using System;
using System.Collections.Generic;
using Microsoft.Xrm.Sdk;
using Microsoft.Dynamics.ProjectService.Common.Repository;

namespace PSPackage.ProjectService.Upgrade.Potassium.UR4.UpgradeRepository
{
    /// <summary>
    /// Project Service Upgrade repository class for Actual entity.
    /// If the repository is needed by other assemblies besides PSP package itself, it should be moved to its new separate class library.
    /// </summary>
    public class UpgradeActualRepository : ActualRepository
    {
        /// <summary>
        /// Construct the ActualRepository observable
        /// </summary>
        /// <param name="service"></param>
        public UpgradeActualRepository(IOrganizationService service) : base(service)
        {
        }

        /// <summary>
        /// Only Time actuals count toward labor cost.
        /// </summary>
        public Dictionary<Guid, Money> GetProjectIdActualLaborCostMap(Guid[] projectIds)
        {
            var transTypeList = new List<TransactionTypeDescriptor> {
                TransactionTypeDescriptor.Time
            };

            var allTimeActualsForProjectIds = RetrieveActualsForProjectIds(projectIds, transTypeList);
            return UpgradeRepositoryHelper.GetProjectIdCostMap<crm.Actual>(allTimeActualsForProjectIds, getProjectId, getActualAmount);
        }

        /// <summary>
        /// Only Expense actuals count toward expense cost.
        /// </summary>
        public Dictionary<Guid, Money> GetProjectIdActualExpenseCostMap(Guid[] projectIds)
        {
            var transTypeList = new List<TransactionTypeDescriptor> {
                TransactionTypeDescriptor.Expense
            };

            var allExpenseActualsForProjectIds = RetrieveActualsForProjectIds(projectIds, transTypeList);
            return UpgradeRepositoryHelper.GetProjectIdCostMap<crm.Actual>(allExpenseActualsForProjectIds, getProjectId, getActualAmount);
        }

        private Guid getProjectId(crm.Actual actual)
        {
            return actual.msdyn_Project.Id;
        }

        private Money getActualAmount(crm.Actual actual)
        {
            return actual.msdyn_Amount;
        }
    }
}
