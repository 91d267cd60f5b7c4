namespace crm
{
	using System.Runtime.Serialization;
	using System.CodeDom.Compiler;
	
	
	[DataContract()]
	[GeneratedCode("CrmSvcUtil", "7.0.0000.3543")]
	public enum BookableResourceBookingHeader_StatusCode
	{
		
		[EnumMember()]
		Approved = 2,
	}
}
