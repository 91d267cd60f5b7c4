namespace PSPackage
{
	using System.Runtime.Serialization;
	using System.CodeDom.Compiler;
	
	
	[DataContract()]
	[GeneratedCode("CrmSvcUtil", "7.0.0000.3543")]
	public enum workflow_statuscode
	{
		
		[EnumMember()]
		Draft = 1,
		
		[EnumMember()]
		Activated = 2,
	}
}
