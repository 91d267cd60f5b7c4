namespace Microsoft.Dynamics.ProjectService.Common.DataContracts
{
	using System.Runtime.Serialization;
	using System.CodeDom.Compiler;
	
	
	[DataContract()]
	[GeneratedCode("CrmSvcUtil", "7.0.0000.3543")]
	public enum opportunity_ordertype
	{
		
		[EnumMember()]
		WorkBased = 192350001,
	}
}
