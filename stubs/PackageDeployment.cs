// Stand-in for the package deployment host's extension base (ImportExtension, TraceLogger,
// progress items) and the application record type it passes: what PSPackage and its host call.
using System;
using System.Diagnostics;
using Microsoft.Uii.Common.Entities;
using Microsoft.Xrm.Tooling.Connector;

namespace Microsoft.Uii.Common.Entities
{
    public class ApplicationRecord
    {
    }
}

namespace Microsoft.Xrm.Tooling.PackageDeployment.CrmPackageExtentionBase
{
    public enum ProgressPanelItemStatus
    {
        Working,
        Complete,
        Failed
    }

    /// <summary>Writes each entry as one line to standard output.</summary>
    public class TraceLogger
    {
        public void Log(string message)
        {
            Log(message, TraceEventType.Information);
        }

        public void Log(string message, TraceEventType eventType)
        {
            Console.WriteLine($"{eventType}: {OneLine(message)}");
        }

        public void Log(Exception exception)
        {
            Log($"{exception.GetType().Name}: {exception.Message}", TraceEventType.Error);
        }

        private static string OneLine(string text)
        {
            return (text ?? string.Empty).Replace("\r", " ").Replace("\n", " ");
        }
    }

    /// <summary>The type the package host finds packages by.</summary>
    public interface IImportExtensions
    {
    }

    public abstract class ImportExtension : IImportExtensions
    {
        public CrmServiceClient CrmSvc { get; set; }

        public TraceLogger PackageLog { get; set; }

        public abstract string GetImportPackageDataFolderName { get; }

        public abstract string GetImportPackageDescriptionText { get; }

        public abstract string GetLongNameOfImport { get; }

        public abstract string GetNameOfImport(bool plural);

        public abstract void InitializeCustomExtension();

        public abstract bool BeforeImportStage();

        public virtual ApplicationRecord BeforeApplicationRecordImport(ApplicationRecord app)
        {
            return app;
        }

        public virtual void RunSolutionUpgradeMigrationStep(string solutionName, string oldVersion, string newVersion, Guid oldSolutionId, Guid newSolutionId)
        {
        }

        public abstract bool AfterPrimaryImport();

        public void CreateProgressItem(string itemText)
        {
            // Progress items only become log lines in this stub, prefixed "Progress:"; the package
            // deployer shows them as items in its progress panel instead.
            PackageLog.Log($"Progress: {itemText}");
        }

        public void RaiseUpdateEvent(string itemText, ProgressPanelItemStatus status)
        {
            PackageLog.Log($"Progress: {itemText} {status}");
        }
    }
}
