/*
 * Sums a money amount per project id over a sequence of entities. The caller supplies delegates
 * that read each entity's project id and amount.
 */
using Microsoft.Dynamics.ProjectService.Common.Extensions;
using Microsoft.Xrm.Sdk;
using System;
using System.Collections.Generic;

namespace PSPackage.ProjectService.Upgrade.Potassium.UR4.UpgradeRepository
{
    /// <summary>
    /// Upgrade repository helper method
    /// </summary>
    public class UpgradeRepositoryHelper
    {
        public delegate Guid GetProjectIdFunc<T>(T entity) where T : Entity; //returns the project id
        public delegate Money GetAmountFunc<T>(T entity) where T : Entity; //returns the amount of an entity

        public static Dictionary<Guid, Money> GetProjectIdCostMap<T>(IEnumerable<T> entityCollection, GetProjectIdFunc<T> getProjectId, GetAmountFunc<T> getAmount) where T : Entity
        {
            var projectIdCostMap = new Dictionary<Guid, Money>();
            Money amountOfEntity;
            foreach (var entity in entityCollection)
            {
                Guid projectId = getProjectId(entity);
                Money amount = getAmount(entity);

                // The first entity for a project stores its amount as it is, and later ones are
                // added to the running total. For example, amounts 10 and 5 for project A and 7
                // for project B give A 15 and B 7, and an empty sequence returns an empty map.
                if (projectIdCostMap.TryGetValue(projectId, out amountOfEntity))
                {
                    projectIdCostMap[projectId] = amountOfEntity.Add(amount);
                }
                else
                {
                    projectIdCostMap[projectId] = amount;
                }
            }

            return projectIdCostMap;
        }
    }
}
