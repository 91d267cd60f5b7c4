using System;
using Microsoft.Xrm.Sdk;

namespace Microsoft.Dynamics.ProjectService.Common.Extensions
{
    /// <summary>
    /// Conversion of option set enums.
    /// </summary>
    public static class OptionSetValueExtensions
    {
        /// <summary>
        /// The OptionSetValue holding the enum member's numeric value.
        /// </summary>
        public static OptionSetValue ToOptionSetValue(this Enum value)
        {
            return new OptionSetValue(Convert.ToInt32(value));
        }
    }
}
