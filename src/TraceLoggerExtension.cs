/*
 * Adds an extension method to TraceLogger that writes the OutputParameter result of an
 * organization response to the log.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Tooling.PackageDeployment.CrmPackageExtentionBase;
using System;
using System.Linq;

namespace PSPackage
{
    public static class TraceLoggerExtension
    {
        private const string OUTPUT_PARAMETER = "OutputParameter";

        /// <summary>
        /// Logs the output parameter.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="response">The organization response.</param>
        public static void LogOutputParameter(this TraceLogger logger, OrganizationResponse response)
        {
            // Skips logging when the key is absent or its value is null, so ToString is never
            // called on null.
            if (response.Results.Contains(OUTPUT_PARAMETER) && response.Results[OUTPUT_PARAMETER] != null)
            {
                logger.Log(response.Results[OUTPUT_PARAMETER].ToString());
            }
        }
    }
}
