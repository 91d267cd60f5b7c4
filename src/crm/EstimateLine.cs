/*
 * Typed view of an msdyn_estimateline record: its project or task, transaction type, date range,
 * quantity and amount, and its state as an enum. TransactionTypeDescriptor matches a line by the
 * msdyn_transactiontype property here together with msdyn_transactionclass, which has no property
 * and is read by attribute name.
 */
using System;
using Microsoft.Xrm.Sdk;

namespace crm
{
    /// <summary>
    /// An estimate line of a project or task. Early-bound msdyn_estimateline record.
    /// </summary>
    public class EstimateLine : Entity
    {
        public const string EntityLogicalName = "msdyn_estimateline";

        public EstimateLine() : base(EntityLogicalName)
        {
        }

        public EntityReference msdyn_Project { get { return GetAttributeValue<EntityReference>("msdyn_project"); } set { SetAttributeValue("msdyn_project", value); } }
        public EntityReference msdyn_Task { get { return GetAttributeValue<EntityReference>("msdyn_task"); } set { SetAttributeValue("msdyn_task", value); } }
        /// <summary>
        /// A raw option rather than an enum; for example type 192350005 with class 192350000 is
        /// what TransactionTypeDescriptor.UnbilledSalesTime matches.
        /// </summary>
        public OptionSetValue msdyn_transactiontype { get { return GetAttributeValue<OptionSetValue>("msdyn_transactiontype"); } set { SetAttributeValue("msdyn_transactiontype", value); } }
        public DateTime? msdyn_startdate { get { return GetAttributeValue<DateTime?>("msdyn_startdate"); } set { SetAttributeValue("msdyn_startdate", value); } }
        public DateTime? msdyn_enddate { get { return GetAttributeValue<DateTime?>("msdyn_enddate"); } set { SetAttributeValue("msdyn_enddate", value); } }
        public decimal? msdyn_quantity { get { return GetAttributeValue<decimal?>("msdyn_quantity"); } set { SetAttributeValue("msdyn_quantity", value); } }
        public Money msdyn_Amount { get { return GetAttributeValue<Money>("msdyn_amount"); } set { SetAttributeValue("msdyn_amount", value); } }
        /// <summary>
        /// Maps the stored option through EstimateLineState, so a value of 1 reads as Inactive and
        /// 0 as Active; a missing statecode reads as null, and setting null writes a null attribute
        /// value.
        /// </summary>
        public EstimateLineState? statecode { get { var v = GetAttributeValue<OptionSetValue>("statecode"); return v == null ? (EstimateLineState?)null : (EstimateLineState)v.Value; } set { SetAttributeValue("statecode", value == null ? null : new OptionSetValue((int)value.Value)); } }
        public OptionSetValue statuscode { get { return GetAttributeValue<OptionSetValue>("statuscode"); } set { SetAttributeValue("statuscode", value); } }
    }
}
